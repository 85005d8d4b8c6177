/*
 * Starts the strategy named by the agent document and sets up the exchange client that strategy
 * code uses. Start builds the strategy by reflection, loads its settings, seeds a first item when
 * none exists, creates the day's trades document, then starts it and publishes it as
 * Global.workStrategy. SetUserAPI fills the X trading context and replaces FtxProcess.Ftx, moving
 * the order-update handler to the new client.
 */
using FtxApi;
using Google.Cloud.Firestore;
using static calbeTia.FtxProcess;
using static calbeTia.Utility;

namespace calbeTia
{
    /// <summary>
    /// 啟動 agent 文件指定的策略 (欄位 strategy)
    /// </summary>
    public static class StartWorker
    {
        public static string ServerEnv;                    //不為 null 時取代文件的 Server
        public static string enumEnv = "prod";
        public static string ExchangeTableRec;
        public static string RunningDate;
        public static string DbTradeDoc;

        public static async Task Start(DocumentSnapshot docSet)
        {
            RunningDate = DateTime.Now.ToString("yyyyMMdd");

            // The type must live in the calbeTia namespace. An unknown name makes Type.GetType
            // return null, and CreateInstance then throws.
            var stg = (StgBase)Activator.CreateInstance(Type.GetType("calbeTia." + docSet.GetValue<string>("strategy")));
            stg.LoadDocument(docSet);

            // Needs FtxProcess.Ftx to be set. The seed price is 0 when the market is not listed.
            if (stg.listStgItem.Count == 0) stg.listStgItem.Add(stg.CreateStgItem(DateTime.Now, (await Ftx.Markets()).FirstOrDefault(m => m.name == stg.交易貨幣)?.last ?? 0));

            DbTradeDoc = $"agent/{UserDocName}/trades/{stg.StrategyName}_{RunningDate}";
            // MergeAll keeps fields already in the trades document when the worker restarts on the
            // same day.
            await DB.Document(DbTradeDoc).SetAsync(new Dictionary<string, object> { { "策略", stg.StrategyName } }, SetOptions.MergeAll);

            stg.Start();
            Global.workStrategy = stg;
            log.Debug($"策略 {stg.StrategyName} 啟動: {stg.Server} {stg.交易貨幣} 項目:{stg.listStgItem.Count}");
        }

        public static void SetUserAPI(StgBase stg)
        {
            X.MarketSymbol = stg.交易貨幣;
            // Any Server value other than bnc, okx or sim selects FTX.
            X.Exchange = stg.Server switch { "bnc" => enumExchange.Binance, "okx" => enumExchange.OKX, "sim" => enumExchange.Sim, _ => enumExchange.FTX };
            X.CurrentStg = stg;
            ExchangeTableRec = stg.Server;
            Api.KBars.Clear();

            // Unhooks the discarded client so it no longer calls OnOrderChanged.
            if (Ftx != null) Ftx.OrderChanged -= OnOrderChanged;
            Ftx = new ftx_RestApp(new ftx_ApiCredentials(Global.account.APIKey, Global.account.Secret));
            Ftx.OrderChanged += OnOrderChanged;
        }
    }
}
