using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Linq;

namespace calbeTia
{
    /// <summary>
    /// 訂單基本物件
    /// </summary>
    public class StgItemBase
    {
        /// <summary>
        /// Not written to JSON, so it has to be assigned again after an object is loaded.
        /// </summary>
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
        public int 狀態;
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

        /// <summary>
        /// GetDict saves and LoadField restores public fields like these, but not properties such
        /// as 編號 or 啟動.
        /// </summary>
        public DateTime 進場日期;
        public decimal 進場價位;
        public List<ClsTradeRecord> trades = new(), listTrade = new();
        public List<StgInfo> infoList = new();
        public int 自下筆交易起的最大量, 掛單中部位, 自cancel起的最大量, 方向, 方向停損;
        public decimal? 多出場價, 空出場價;
        public decimal 每次價差;
        public bool 新單已掛, Trading;
        public enum快訊狀態 快訊確認;
        public enum停損狀態 停損狀態;
        public List<ClsOrder> orders = new();
        public List<int> ticksActualTrades = new();
        public string 國際碼;

        /// <summary>
        /// Both are zero when trades is empty. 最近進場價 takes 成交價 from the last record.
        /// </summary>
        public int 交易中部位 => trades.Sum(t => t.部位);
        public decimal 最近進場價 => trades.LastOrDefault()?.成交價 ?? 0;

        public class StgInfo
        {
            public DateTime dt;
            public string info;
        }

        /// <summary>
        /// ClsOrder.orderId is a string, so ids match only in plain decimal form; "007" never
        /// equals 7.
        /// </summary>
        public bool IsOrderId(long id) => orders.Any(o => o.orderId == id.ToString());

        /// <summary>
        /// 存檔用: 公開欄位 (LoadDocument 以 LoadField 讀回)
        /// </summary>
        public Dictionary<string, object> GetDict() => GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).ToDictionary(f => f.Name, f => f.GetValue(this));

        /// <summary>
        /// key must name a public instance field; otherwise GetField returns null and SetValue
        /// throws.
        /// </summary>
        public void LoadField(string key, object value)
        {
            var f = GetType().GetField(key);
            // null skips conversion. Other values go through a JToken round trip that turns loose
            // types, such as Firestore longs or nested maps, into the field's type.
            f.SetValue(this, value == null ? null : JToken.FromObject(value).ToObject(f.FieldType));
        }

        /// <summary>
        /// Ids not in orders are ignored. filled is overwritten, not added to, and "closed" drops
        /// the order so later updates for it are ignored too.
        /// </summary>
        public void ApplyOrderUpdate(long orderId, string state, decimal price, decimal filled)
        {
            if (!IsOrderId(orderId)) return;
            this.filled = filled;
            if (state == "closed") orders.RemoveAll(o => o.orderId == orderId.ToString());
        }
    }
}
