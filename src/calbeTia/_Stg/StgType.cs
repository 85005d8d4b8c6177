/*
 * Declares the enums and plain data classes shared by the strategies: item states, directions,
 * stop-loss states, position-sizing modes, exchanges, the quote entry, and orders rebuilt by
 * LoadDocument.
 */
using Google.Cloud.Firestore;
using System.Diagnostics.CodeAnalysis;
using static calbeTia.FtxProcess;
using static calbeTia.Utility;

namespace calbeTia
{
    public enum enum日周期 { 每天, 星期一, 星期二, 星期三, 星期四, 星期五, 星期六, 星期日, 每n分 }
    /// <summary>
    /// 空手 has value 0; the strategies store these states as int and compare against the cast enum
    /// values.
    /// </summary>
    public enum enum狀態 { 空手, 作多, 作空, 停止, 策略 }
    public enum enum貨幣 { BTC, ETH }
    public enum enum部位管理 { 固定口數, 槓桿 }
    /// <summary>
    /// Values -1 and 1 act as signs; StgBDS stores 方向 as an int and uses 0 to mean no direction.
    /// </summary>
    public enum enum方向 { 空 = -1, 多 = 1 }
    public enum enum停損狀態 { 空, 停損, 停損中, 停損結束, 進出場 }
    public enum enum快訊狀態 { None, Waiting }
    public enum enumExchange { FTX, Binance, OKX, Sim }
    public enum CoinType { Derivative, Spot }

    public class QuoteEntry
    {
        public DateTime timestamp;
        public string symbol;
        public decimal price;
        public int position;
        public string time;
        public decimal ask;
    }

    public class ClsOrder
    {
        public string coin;                    //市場
        public string basecoin;                //原幣
        /// <summary>
        /// LoadDocument converts stored qty and price to decimal because Firestore returns them as
        /// double.
        /// </summary>
        public decimal qty;                    //數量
        public decimal price;                  //成交
        public string orderId;                 //單號
        public string symbol, strategyId, strategyName, contractName, orderUid;
        public bool isFromStrategy, isLong;
    }
}
