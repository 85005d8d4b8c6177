using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel;
using ginq = System.Linq;

namespace calbeTia
{
    /// <summary>
    /// 訂單基本物件
    /// </summary>
    public class StgItemBase
    {
        [JsonIgnore]
        [ReadOnly(true)]
        public StgBase xStg { get; set; }
        /// <summary>
        /// 是否啟動
        /// </summary>
        public bool 啟動 { get; set; }
        /// <summary>
        /// 訂單編號 .. 與 trade的 編號是相同的.但訂單物件編號唯一,不含下單數量
        /// </summary>
        public int 編號 { get; set; }
        /// <summary>
        /// 編號由1-99開始,前三碼數值為 下單張數的流水號,後兩碼為索引
        /// 只存下單流水號,比如下10張時, 26 = 有兩個10單中的第6張已成交
        /// 全部出清無需再表示停損位置
        /// </summary>
        public long orderId = 0;
        /// <summary>
        /// 實際成交量
        /// </summary>
        public decimal filled = 0;
        /// <summary>
        /// 下單部位
        /// </summary>
        public int 部位 { get; set; }
        /// <summary>
        /// 下單數量
        /// </summary>
        public int 下單數 { get; set; }

        /// <summary> 等待下單, open = 已下單未成交, filled = 已成交, pending_cancel = 等待取消, closed => 完全成交或已經取消
        /// 狀態:等待下單,下單中(掛價中),完成,未下單成功,取消單
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum狀態 狀態 { get; set; }
        /// <summary>
        /// 實際成交價格 .點價
        /// </summary>
        public decimal 進場價 { get; set; }
        /// <summary>
        /// 啟動下單本項目的時間
        /// </summary>
        public string 啟動時間 { get; set; }

        /// <summary>
        /// 啟動停止時間, 在 場上 或是在 完全出場設定
        /// </summary>
        public string 停止時間 { get; set; }

    }
}
