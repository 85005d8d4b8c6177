/*
 * Static helpers: reflection-based copying of Firestore document values onto public properties,
 * price arithmetic that snaps values to a minimum tick, and a message relay through
 * Global.monitor. LoadDocumentObject walks the target's properties and hands each key present in
 * the document to SetPropertyValue, which converts by type name.
 */
using System.Web;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Google.Cloud.Firestore;
using Google.Cloud.PubSub.V1;
using Google.Protobuf;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Text.Json;
using System;

namespace calbeTia
{
    class ClsUtil
    {
        //將 firestore DocumentObject 的值 設定到property
        public static void LoadDocumentObject(object obj, Dictionary<string, object> umap)
        {

            PropertyInfo[] piAry = obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty | BindingFlags.SetProperty);
            foreach (PropertyInfo pi in piAry)
            {
                // Keys absent from the document leave the property unchanged, and document keys
                // with no matching property are ignored.
                if (umap.ContainsKey(pi.Name) == false) continue;
                SetPropertyValue(obj, pi, umap[pi.Name]);
            }

        }
        public static void SetPropertyValue(object obj, PropertyInfo pi, object value)
        {
            // Converting by type name lets a value stored as another numeric type still fit, e.g.
            // a long into an Int32 property; properties of any type not listed here are skipped.
            switch (pi.PropertyType.Name)
            {
                case "Int64":
                    pi.SetValue(obj, Convert.ToInt64(value));
                    break;
                case "Int32":
                    pi.SetValue(obj, Convert.ToInt32(value));
                    break;
                case "Double":
                    pi.SetValue(obj, Convert.ToDouble(value));
                    break;
                case "Decimal":
                    pi.SetValue(obj, Convert.ToDecimal(value));
                    break;
                case "String":
                    pi.SetValue(obj, Convert.ToString(value));
                    break;
                case "Boolean":
                    pi.SetValue(obj, Convert.ToBoolean(value));
                    break;
            }
        }
        // 價格計算小數點調整
        // 輸入: price=價格  , ratio_or_point=  0.001 點數或是 % 百分比 如 0.2%
        // 輸出: decimal 結果
        public static decimal PctOrPt(decimal price, string ratio_or_point)
        {
            System.Console.WriteLine("PctOrPt: price={0:f} (ratio_or_point={1})~", price, ratio_or_point);
            // A trailing % means a share of price: price 50000 with "0.2%" gives 50000 × 0.002 =
            // 100, rounded to two decimals; any other text is parsed as an absolute point value.
            if (ratio_or_point.EndsWith("%"))
            {
                double r = double.Parse(ratio_or_point.Substring(0, ratio_or_point.Length - 1));
                decimal rs = price * (decimal)(r / 100);
                rs = Math.Round(rs, 2);
                System.Console.WriteLine("PctOrPt => {0:f}", rs);
                return rs;
            }
            return Convert.ToDecimal(ratio_or_point);
        }

        //
        // 價格計算小數點調整
        // 輸入: d=價格  , minPoint=最小變動單位
        // 輸出: decimal 結果
        // 備註: 計算時會四捨五入
        public static decimal Round(decimal d, decimal minPoint)
        {
            // Divides into ticks, rounds halves away from zero and scales back: 123.455 with tick
            // 0.01 gives 12345.5 → 12346 → 123.46. A zero tick throws DivideByZeroException.
            decimal ret = Math.Round(d / minPoint, MidpointRounding.AwayFromZero) * minPoint;
            return ret;
        }
        //
        // 價格計算小數點調整
        // 輸入: d=價格  , minPoint=最小變動單位
        // 輸出: decimal 結果
        // 備註: 無條件進位
        public static decimal Ceiling(decimal d, decimal minPoint)
        {
            // Always moves up to the next tick: 123.451 with 0.01 gives 123.46.
            decimal ret = Math.Ceiling(d / minPoint) * minPoint;
            return ret;
        }
        //
        // 價格計算小數點調整
        // 輸入: d=價格  , minPoint=最小變動單位
        // 輸出: decimal 結果
        // 備註: 捨去
        public static decimal Floor(decimal d, decimal minPoint)
        {
            // Always moves toward negative infinity: 123.459 gives 123.45, and -1.005 gives -1.01.
            decimal ret = Math.Floor(d / minPoint) * minPoint;
            return ret;
        }
        //
        // 外部應用,發送文字到telegram
        public static async Task TeleString(string info)
        {
            // Publishes the text as an ANY package via ClsMonitor.SendMessage.
            await Global.monitor.SendMessage(info);
        }
    }
}
