using Google.Cloud.Firestore;
using System.Diagnostics.CodeAnalysis;
using static calbeTia.FtxProcess;
using static calbeTia.Utility;

namespace calbeTia
{
    public enum enum日周期 { 每天, 星期一, 星期二, 星期三, 星期四, 星期五, 星期六, 星期日, 每n分 }
    public enum enum狀態 { 空手, 作多, 作空, 停止, 策略 }
    public enum enum貨幣 { BTC, ETH }
    public enum enum部位管理 { 固定口數, 槓桿 }

    public class QuoteEntry
    {
        public DateTime timestamp;
        public string symbol;
        public decimal price;
    }

    public class ClsOrder
    {
        public string coin;                    //市場
        public string basecoin;                //原幣
        public decimal qty;                    //數量
        public decimal price;                  //成交
        public string orderId;                 //單號
    }
}
