using sys = System;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using log4net;
using log4net.Config;
using System.Net.NetworkInformation;

namespace calbeTia
{
    /// <summary>
    /// The static instances below are built on first use of Global, before Main assigns Log.
    /// </summary>
    public class Global
    {
        #region 類別實例

        public const bool KEEP_CHANNEL = false;
        /// <summary>
        /// Each one is readonly: the references never change, but their state is shared across the
        /// whole program.
        /// </summary>
        public static readonly ClsAccount account = new();
        public static readonly ClsAgent agent = new();
        public static readonly ClsAuth auth = new();
        public static readonly ClsChannel channel = new();
        public static readonly ClsFirestore firestore = new();
        public static readonly ClsMonitor monitor = new();
        public static readonly ClsSetting setting = new();
        #endregion
        #region 環境變數
        /// <summary>
        /// 服務編號Agent
        /// </summary>
        public const string agentId = "srUqzcKq";
        /// <summary>
        /// google 專案id
        /// </summary>
        public const string projectId = "YOUR_GCP_PROJECT_ID";
        /// <summary>
        /// server主機topic
        /// </summary>
        public const string topicServer = "serverQ";
        /// <summary>
        /// 客戶端topic
        /// </summary>
        public const string topicClient = "clientQ";
        /// <summary>
        /// subscription唯一值
        /// </summary>
        public static string subscriptionId;

        /// <summary>
        /// 自動交易策略
        /// </summary>
        public static StgBase workStrategy = null;
        /// <summary>
        /// 系統啟動後
        /// </summary>
        public static bool systemReady = false;
        #endregion

        #region 交易變數
        /// <summary>
        /// 單位大小
        /// </summary>
        public static decimal unitSize { get { return setting.GetUnit(tradeCoin); } }
        /// <summary>
        /// 限價還是市價單
        /// </summary>
        public static bool limitOrderEnabled = false;
        /// <summary>
        /// LimitOrderRound 限價下單的價格小數點位數
        /// </summary>
        public static decimal tradePrecision
        {
            get
            {
                // Fixed at 0.01 for every coin, whatever tradeCoin is.
                return 0.01m; //0.01 .. 已經明確限定交易幣別.
            }
        }
        /// <summary>
        /// 交易幣別 如 "BTC-MOVE-WK-0924" 實際 ftx API 在下單時需要送出名稱為 "BTC-MOVE-WK-0924"
        /// </summary>
        public static string tradeCoin { get { return workStrategy.交易貨幣; } }
        /// <summary>
        /// 結算幣別 如 "USD" 實際 ftx API 在下單時需要送出名稱為 "USD"
        /// </summary>
        public static string baseCoin { get { return workStrategy.基礎貨幣; } }
        /// <summary>
        /// 手動報價的代碼
        /// </summary>
        public const string manualQuote = "MANUAL_QUOTE";

        #endregion
        #region 記錄檔相關
        /// <summary>
        /// log4net 
        /// </summary>
        public static ILog Log;
        /// <summary>
        /// Writes are queued on channel, so nothing is logged until channel.Listen runs, and Log
        /// must be assigned by then.
        /// </summary>
        public static void AddInfo(string msg)
        {
            channel.AddTask(() => Log.Info(msg));
        }
        /// <summary>
        /// string.Format runs later inside the queued task, so a bad format string fails there, and
        /// args are read at that time, not at the call.
        /// </summary>
        public static void Error(string fmt, params object[] args)
        {
            channel.AddTask(() => Log.Error(string.Format(fmt, args)));
        }
        #endregion
    }
}
