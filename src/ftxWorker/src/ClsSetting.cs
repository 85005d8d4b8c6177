/*
 * Holds agent settings: per-coin unit sizes, leverage and data retention days. LoadDocument copies
 * matching Firestore fields through ClsUtil.LoadDocumentObject, which sets public properties only,
 * so leverage and keepDays can be overwritten while the unitSize field keeps its defaults.
 */
using log4net;
using log4net.Config;
using Google.Cloud.Firestore;
using Newtonsoft.Json;

namespace calbeTia
{
    public class ClsUnitSize
    {
        /// <summary>
        /// 單位大小
        /// </summary>
        public decimal BTC { set; get; } = 0.0002m;
        /// <summary>
        /// 單位大小
        /// </summary>
        public decimal ETH { set; get; } = 0.01m;
        /// <summary>
        /// 單位大小
        /// </summary>
        public decimal BNB { set; get; } = 0.01m;
    }
    public class ClsSetting
    {
        public ClsUnitSize unitSize = new();
        /// <summary>
        /// 平台槓桿
        /// </summary>
        public int leverage { set; get; } = 2;

        /// <summary>
        /// 資料保留日數
        /// </summary>
        public int keepDays { set; get; } = 30;
        public void LoadDocument(DocumentSnapshot doc)
        {
            ClsUtil.LoadDocumentObject(this, doc.ToDictionary());
        }
        public decimal GetUnit(string coin)
        {
            coin = coin.ToUpper();
            switch (coin)
            {
                case "BTC": return unitSize.BTC;
                case "ETH": return unitSize.ETH;
                case "BNB": return unitSize.BNB;
            }
            // Unknown coins return -1; the coin is upper-cased first, so "eth" gives 0.01 by
            // default.
            return -1;
        }
    }
}
