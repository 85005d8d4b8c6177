/*
 * Runs this worker's side of the Firestore workspace. AddWarning and WorkerCheckIn write under
 * workers/{workerId}. StrategiesExecute reloads the strategies assigned to this worker into the
 * shared static class mg, then sends an order for each strategy whose Taipei-time entry or exit
 * minute has come. The self-rearming pTimer in mg's static constructor keeps the agent session
 * alive and calls StrategiesExecute on each tick. The helpers that look up strategies, lots and
 * prices all read mg.Strategies and mg.QuoteMapping, so they see whatever the last
 * StrategiesExecute loaded. The remaining classes are small lookups: broker creation, exchange
 * account value and positions, and timestamp and timezone extensions.
 */
using Google.Cloud.Firestore;

namespace calbeTia
{
    /// <summary>
    /// worker 管理：帳號、策略排程、警示
    /// </summary>
    public static class clsMGT
    {
        public static FirestoreDb doc => QuantConnect.Brokerages.Ftx.FtxBrokerage.doc;
        public static ClsAuth auth => Global.auth;
        public static string workerId => auth.workerId;
        public static readonly object lockLS校對紀錄 = new();
        public static readonly Dictionary<string, InitialPosition> OriginalPosition = new();  // 登入時的交易所部位

        /// <summary>
        /// Logs the message, then writes it to workers/{workerId}/message/{UTC timestamp key}. The
        /// write is not awaited, so the method returns before the document exists and a failed
        /// write never reaches the caller.
        /// </summary>
        public static void AddWarning(string msg)
        {
            log.Warn(msg);
            // The document id comes from ToTimestampKey. It is fixed-width down to 100 ns, so
            // message ids sort in time order.
            _ = doc.Collection("workers").Document(workerId).Collection("message").Document(DateTime.UtcNow.ToTimestampKey()).SetAsync(
                new Dictionary<string, object>{
                    { "category", "WARNING" },
                    { "message", msg },
                    { "createdAt", DateTime.UtcNow },
            });
        }

        /// <summary>
        /// With hard=false an existing UUID is kept and a new one is made only when none exists;
        /// hard=true always replaces it. Firestore's UpdateAsync fails if the worker document does
        /// not exist.
        /// </summary>
        public static async Task WorkerCheckIn(bool hard)
        {
            if (hard || auth.UUID == null) auth.UUID = Guid.NewGuid().ToString();
            auth.processId = Environment.ProcessId;
            await doc.Collection("workers").Document(workerId).UpdateAsync(new Dictionary<string, object>{
                { "UUID", auth.UUID },
                { "processId", auth.processId },
                { "checkIn", DateTime.UtcNow },
            });
        }

        /// <summary>
        /// Logout must finish before login starts. Login reuses Global.account, so the same
        /// credentials are sent again.
        /// </summary>
        public static async Task ReLogin()
        {
            await Global.agent.DoLogout();
            await Global.agent.DoLogin(Global.account);
        }

        /// <summary>
        /// Uses the text before the first '-' as the setting key: "BTC-PERP" gives "BTC". A symbol
        /// without '-' is used whole.
        /// </summary>
        public static decimal GetMaxPositionSize(string symbol) => Global.setting.GetUnit(symbol.Split('-')[0]);

        /// <summary>
        /// Matches "{symbol}.{strategyId}", e.g. "BTC-PERP.abc". The input itself is returned when
        /// no strategy matches or its name is null.
        /// </summary>
        public static string GetStrategyNameWithFtxNativeSymbol(string symbolDotId) =>
            mg.Strategies.FirstOrDefault(s => $"{s.symbol}.{s.strategyId}" == symbolDotId)?.strategyName ?? symbolDotId;

        public static string GetStrategyProductCode(string symbol) => symbol;  // FTX 的商品代碼即策略的 symbol

        public static IEnumerable<clsStrategy> GetExistStrategies(string symbol) => mg.Strategies.Where(s => s.symbol == symbol);

        // 目前在進出場時段內(持有部位)的策略
        public static IEnumerable<clsStrategy> GetExposureStrategies(string symbol, bool isOpen) => GetExistStrategies(symbol).Where(s => s.IsOpen() == isOpen);

        /// <summary>
        /// True when at least one strategy on this symbol is inside its entry-to-exit window right
        /// now (see clsStrategy.IsOpen).
        /// </summary>
        public static bool HasOpenStrategyOfSymbol(string symbol) => GetExposureStrategies(symbol, true).Any();

        /// <summary>
        /// 載入本 worker 的策略，執行進場/出場時間已到的策略
        /// </summary>
        public static async Task StrategiesExecute()
        {
            // Taipei local time, because entryTime, exitTime and lastRun are compared as Taipei
            // HH:mm and yyyyMMddHHmm strings.
            var now = DateTime.UtcNow.ConvertTimezone("Taipei Standard Time");
            var strategies = new List<clsStrategy>();
            // Every call reloads the full strategy set. A document that throws while loading is
            // logged and left out of the new list, so it stops running until a later load
            // succeeds.
            foreach (var d in (await doc.Collection("strategies").WhereEqualTo("workerId", workerId).GetSnapshotAsync()).Documents)
            {
                try
                {
                    await Global.firestore.LoadStrategyData(d);
                    var s = new clsStrategy { strategyId = d.Id };
                    var c = new clsOrderContract();
                    // The same document fields fill both the strategy and its order contract.
                    ClsUtil.LoadDocumentObject(s, d.ToDictionary());
                    ClsUtil.LoadDocumentObject(c, d.ToDictionary());
                    // Keyed by contractName, so two strategies with the same contractName share
                    // one entry, and the document read last wins.
                    mg.dictOrderContract[s.contractName] = c;
                    strategies.Add(s);
                }
                catch (Exception ex)
                {
                    log.Error($"LoadStrategyData {d.Id}", ex);
                }
            }
            // The list reference is replaced rather than edited, so code still enumerating the
            // previous list is not disturbed.
            mg.Strategies = strategies;
            foreach (var s in strategies)
            {
                // A strategy fires only in the exact minute that equals its entry or exit time,
                // e.g. now 09:00 with entryTime "09:00". If entryTime equals exitTime, both flags
                // are true and the entry branch is taken.
                bool entry = s.entryTime == now.ToString("HH:mm"), exit = s.exitTime == now.ToString("HH:mm");
                // lastRun holds the minute already handled, so a second tick in the same minute
                // skips the strategy.
                if (!(entry || exit) || s.lastRun == now.ToString("yyyyMMddHHmm")) continue;
                // lastRun is written before the order is sent, so an order that fails is not
                // retried in the same minute.
                await doc.Collection("strategies").Document(s.strategyId).UpdateAsync("lastRun", now.ToString("yyyyMMddHHmm"));
                // An exit trades against the strategy's direction: a long strategy exits with
                // isLong=false. The price is the last quote, or 0 when no quote exists.
                var order = new ClsOrder { symbol = s.symbol, strategyId = s.strategyId, strategyName = s.strategyName, contractName = s.contractName, orderUid = Guid.NewGuid().ToString(),
                    isFromStrategy = true, isLong = entry ? s.isLong : !s.isLong, price = clsStrategies.DefaultOrderPrice(s.symbol) };
                log.Debug($"StrategiesExecute {s.strategyId} {(entry ? "進場" : "出場")} {s.symbol}");
                try
                {
                    // Entries go out as market orders. Exits go out as limit orders at the default
                    // price.
                    if (entry)
                        await Global.agent.DoMarketOrder(order);
                    else
                        await Global.agent.DoLimitOrder(order);
                }
                catch (Exception ex)
                {
                    log.Error($"StrategiesExecute {s.strategyId}", ex);
                }
            }
        }
    }

    /// <summary>
    /// 本 worker 的策略 (Firestore strategies/{id})，進出場時間為台北時間 HH:mm
    /// </summary>
    public class clsStrategy
    {
        public string strategyId { get; set; }
        public string strategyName { get; set; }
        public string symbol { get; set; }
        public string contractName { get; set; }
        public bool isLong { get; set; }
        public decimal lots { get; set; }
        public string entryTime { get; set; }
        public string exitTime { get; set; }
        public string lastRun { get; set; }

        /// <summary>
        /// HH:mm strings are zero-padded, so ordinal comparison orders them like times. If entry
        /// &lt;= exit, the window is [entry, exit). Otherwise it wraps past midnight: entry
        /// "21:00", exit "05:00" is open at "23:10" and at "02:00", and closed at "12:00". When
        /// entry equals exit, the window is always closed.
        /// </summary>
        public bool IsOpen()
        {
            var t = DateTime.UtcNow.ConvertTimezone("Taipei Standard Time").ToString("HH:mm");
            bool afterEntry = string.CompareOrdinal(t, entryTime) >= 0, beforeExit = string.CompareOrdinal(t, exitTime) < 0;
            return string.CompareOrdinal(entryTime, exitTime) <= 0 ? afterEntry && beforeExit : afterEntry || beforeExit;
        }
    }

    /// <summary>
    /// One per contractName in mg.dictOrderContract, filled from the same strategy document as
    /// clsStrategy.
    /// </summary>
    public class clsOrderContract
    {
        public bool 彈性模式 { get; set; }
        public decimal buffeRange { get; set; }
        public decimal over { get; set; }
        public int 單階段平倉方式 { get; set; }
        public bool 換行模式 { get; set; }
    }

    /// <summary>
    /// Process-wide state shared by the scheduler, the strategy helpers and clsOrderControl.
    /// </summary>
    public static class mg
    {
        /// <summary>
        /// AutoReset is false, so each Start produces exactly one Elapsed. The handler restarts the
        /// timer itself, and ticks therefore never overlap.
        /// </summary>
        public static readonly System.Timers.Timer pTimer = new() { AutoReset = false };
        public static readonly List<string> ls校對紀錄 = new();
        public static readonly Dictionary<string, QuoteEntry> QuoteMapping = new();
        public static List<clsStrategy> Strategies = new();
        public static readonly Dictionary<string, clsOrderContract> dictOrderContract = new();
        /// <summary>
        /// Set once, when the type is first used.
        /// </summary>
        public static readonly DateTime scheduler = DateTime.UtcNow;
        public static readonly object lockObj = new();
        /// <summary>
        /// Each entry is keyed by a fresh GUID and written by clsOrderControl under lockObj, so
        /// entries are found by comparing values, not keys.
        /// </summary>
        public static readonly Dictionary<string, RestfulOrder> dictRestful = new();

        static mg()
        {
            pTimer.Elapsed += async (sender, e) =>
            {
                // While logged out, the tick does nothing and does not rearm, so the timer stays
                // stopped until it is started again.
                if (!Global.agent.IsLogin) return;
                try
                {
                    await Global.agent.DoKeepAlive();
                }
                catch (Exception ex)
                {
                    // A keepalive failure is counted through IncTimeout, but strategies still run
                    // on this tick.
                    log.Error("DoKeepAlive", ex);
                    await Global.agent.IncTimeout();
                }
                try
                {
                    await clsMGT.StrategiesExecute();
                }
                catch (Exception ex)
                {
                    log.Error("StrategiesExecute", ex);
                }
                if (Global.agent.IsLogin)
                {
                    // Rearms for the time returned by GetTimespanNextMinute plus two seconds. Only
                    // happens while still logged in.
                    pTimer.Interval = GetTimespanNextMinute().TotalMilliseconds + 2000;
                    pTimer.Start();
                }
            };
        }
    }

    public static class clsAccounts
    {
        /// <summary>
        /// Global.agent is registered under the account email before the broker type is checked. An
        /// unsupported Broker therefore still leaves that entry and then throws; only "FTX" creates
        /// a broker.
        /// </summary>
        public static ClsBroker CreateBroker(ClsAccount account)
        {
            clsAgents.dictAgent[account.email] = Global.agent;
            return account.Broker switch
            {
                "FTX" => new ClsBrokerFtx(account),
                _ => throw new Exception($"未支援的 Broker：{account.Broker}")
            };
        }
    }

    public static class clsAgents
    {
        public static readonly Dictionary<string, ClsAgent> dictAgent = new();
    }

    /// <summary>
    /// 交易所帳戶的值與部位
    /// </summary>
    public static class clsExecution
    {
        /// <summary>
        /// .Result blocks until the exchange replies. A failure arrives wrapped in an
        /// AggregateException.
        /// </summary>
        public static decimal GetAccountValue() => ClsBrokerFtx.api.GetAccountInfo().Result.TotalAccountValue;

        /// <summary>
        /// Signed net size of the symbol's position (negative for short); 0 when the account holds
        /// no position in it.
        /// </summary>
        public static decimal GetExposure(string symbol) => ClsBrokerFtx.api.AccountPosition().Result.FirstOrDefault(p => p.future == symbol)?.netSize ?? 0;

        public static void CalculatePosition(string symbol)
        {
            var netSize = GetExposure(symbol);
            // Stores the freshly read net size through Edit into env.Position[symbol].
            Edit(env => env.Position[symbol] = new QuantConnect.Brokerages.Ftx.Messages.Position { NetSize = netSize });
        }
    }

    public static class clsStrategies
    {
        /// <summary>
        /// 0 when no loaded strategy matches both symbol and strategyId.
        /// </summary>
        public static decimal GetLots(string symbol, string strategyId) => mg.Strategies.FirstOrDefault(s => s.symbol == symbol && s.strategyId == strategyId)?.lots ?? 0;

        /// <summary>
        /// Last quoted price, or 0 when the symbol has never been quoted; that 0 then becomes the
        /// order price.
        /// </summary>
        public static decimal DefaultOrderPrice(string symbol) => mg.QuoteMapping.TryGetValue(symbol, out var qe) ? qe.price : 0;
    }

    public static class clsUtility
    {
        /// <summary>
        /// Directory.CreateDirectory does nothing if the directory already exists.
        /// </summary>
        public static void DirectoryCheck(string dir) => Directory.CreateDirectory(dir);
    }

    public static class extensions
    {
        /// <summary>
        /// 13:05:09.1234567 gives "...130509" followed by "1234567". The fixed width keeps string
        /// order equal to time order.
        /// </summary>
        public static string ToTimestampKey(this DateTime dt) => dt.ToString("yyyyMMddHHmmssfffffff");

        /// <summary>
        /// Takes a Windows-style zone id such as "Taipei Standard Time". The system must know that
        /// id, or the call throws.
        /// </summary>
        public static DateTime ConvertTimezone(this DateTime dt, string timeZoneId) => TimeZoneInfo.ConvertTimeBySystemTimeZoneId(dt, timeZoneId);

        /// <summary>
        /// Only sets the process-wide GOOGLE_APPLICATION_CREDENTIALS variable, which Google client
        /// libraries read when they are created.
        /// </summary>
        public static void GoogleCredential(this FirestoreDb db, string path) => Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", path);
    }
}
