using Newtonsoft.Json;

namespace calbeTia
{
    /// <summary>
    /// Newtonsoft.Json uses these property names as the stored keys, so renaming one changes saved
    /// data. 部分成交量 is JsonIgnore and comes back as zero after a round trip.
    /// </summary>
    public class ClsTradeRecord
    {
        /// <summary>
        /// 交易單的編號
        /// </summary>
        public int 編號 { get; set; }
        /// <summary>
        /// 買進或是賣出
        /// </summary>
        public string 模式 { get; set; }
        /// <summary>
        /// 屬於哪個子策略
        /// </summary>
        public int 子策略 { get; set; }
        /// <summary>
        /// 下單時的報價時間
        /// </summary>
        public string 時間 { get; set; }
        /// <summary>
        /// 訂單號碼
        /// </summary>
        public string OrderId { get; set; }
        /// <summary>
        /// 進場或出場
        /// </summary>
        public string 動作 { get; set; }
        /// <summary>
        /// 口數
        /// </summary>
        public int 口數 { get; set; }
        /// <summary>
        /// 交易幣別
        /// </summary>
        public string 幣別 { get; set; }
        /// <summary>
        /// 訂價幣別
        /// </summary>
        public string 基礎貨幣 { get; set; }
        /// <summary>
        /// 到價數量
        /// </summary>
        public decimal 數量 { get; set; }
        /// <summary>
        /// 到價
        /// </summary>
        public decimal 價格 { get; set; }
        /// <summary>
        /// 成交價格
        /// </summary>
        public decimal 成交價 { get; set; }
        /// <summary>
        /// 成交數量(部分成交)
        /// </summary>
        [JsonIgnore]
        public decimal 部分成交量 { get; set; }
        /// <summary>
        /// //maker,taker
        /// </summary>
        public string 成交方式 { get; set; }
        /// <summary>
        /// //pending ,complete , cancel, reject
        /// </summary>
        public string 狀態 { get; set; }
        public DateTime 時戳 { get; set; }
        public string 商品 { get; set; }
        /// <summary>
        /// StgItemBase.交易中部位 sums this field over a trade list, so each record adds its own share
        /// to that total.
        /// </summary>
        public int 部位 { get; set; }
        public int 方向 { get; set; }
        public string 貨幣 { get; set; }
        public decimal 報價 { get; set; }
        public decimal 成交量 { get; set; }
    }
}
