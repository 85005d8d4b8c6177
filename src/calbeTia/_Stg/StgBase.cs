/*
 * Provides the shared strategy machinery that StgBDS and StgRandBS override. DoQuote filters
 * quotes by symbol and throttles them through TestAndSetNextQuote under a semaphore, then calls
 * the virtual ExecQuote. Trading goes from DoBuyOrder, DoSellOrder or DoSquare to DoTrade. DoTrade
 * records a ClsTradeRecord, updates the item state, routes the order by Server and persists
 * through StoreItemsAndTrades. LoadDocument rebuilds settings, items and orders from a Firestore
 * snapshot by reflection. Start must run before quotes arrive so the throttle fields are set.
 */
using FtxApi;
using Google.Cloud.Firestore;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Reflection;
using System.Threading.Tasks;
using static calbeTia.Api;
using static calbeTia.FtxProcess;
using static calbeTia.Utility;

namespace calbeTia
{
    public class StgBase
    {
        /// <summary>
        /// Written on every quote for the traded symbol, even throttled ones, and used as the entry
        /// price of items rebuilt by LoadDocument.
        /// </summary>
        [Browsable(false)]
        [JsonIgnore()]
        public decimal LatestQuotePrice = 0;

        #region --- about files ---
        /// <summary>
        /// StoreItemsAndTrades persists only the last item of this list.
        /// </summary>
        [Browsable(false)]
        public List<StgItemBase> listStgItem { get; } = new List<StgItemBase>();
        /// <summary>
        /// Appended to by DoTrade; only the last record is pushed to the trade document on each
        /// store.
        /// </summary>
        [Browsable(false)]
        public List<ClsTradeRecord> listTrade { get; } = new List<ClsTradeRecord>();
        #endregion


        /// <summary>
        /// Filled from stored ticksActualTrades (duplicates kept) and from AddRequiredTick
        /// (duplicates skipped).
        /// </summary>
        [Browsable(false)]
        [JsonIgnore()]
        public List<int> requiredTicks { get; } = new List<int>();

        #region --- public properties ---

        public string 版本 { get; set; }
        public string 模式 { get; set; }
        /// <summary>
        /// Runtime type name, so a subclass name becomes part of the stored document names through
        /// StrategyName.
        /// </summary>
        public string 策略 => GetType().Name;
        /// <summary>
        /// Net signed position, whereas 總口數 sums absolute values: items at +2 and -3 give 部位 -1 and
        /// 總口數 5.
        /// </summary>
        public int 部位 => listStgItem.Sum(sti => sti.交易中部位);
        public string 用戶 { get; set; }
        public string Server { get; set; }
        public string 交易貨幣 { get; set; }
        /// <summary>
        /// Strips suffixes: "BTC-PERP" and "BTCUSDT" both become "BTC"; a null 交易貨幣 stays null.
        /// </summary>
        public string 基礎貨幣 => 交易貨幣?.Replace("-PERP", "").Replace("USDT", "");
        public int 總口數 => listStgItem.Sum(sti => Math.Abs(sti.交易中部位));

        public enum部位管理 部位管理 { get; set; }

        public int 固定口數 { get; set; }
        public decimal 口數大小倍率 { get; set; }

        public decimal 資金淨值 { get; set; }
        [Browsable(false)]
        public decimal 目前報價 { get; set; } = 0;
        [Browsable(false)]
        public decimal 現金部位 { get; set; } = 0;
        public decimal 槓桿倍數 { get; set; }

        public string 啟動時間 { get; set; }
        public int 開始時間 { get; set; }
        public int 結束時間 { get; set; }

        public int 報價間隔 { get; set; }
        public int 報價偏移 { get; set; }

        public string 下單流控 { get; set; }
        public int 下單頻率 { get; set; }
        public int 每次下單口數 { get; set; }

        public string StrategyName => 策略;

        /// <summary>
        /// Earliest time at which the next quote is passed to ExecQuote; moved forward by
        /// TestAndSetNextQuote.
        /// </summary>
        public DateTime dtNextQuote;
        public int NextQuoteInterval, NextQuoteOffset;

        #endregion

        #region --- 方法 / procedures ---

        /// <summary>
        /// Also sets X.MarketSymbol as a side effect. Throws if the newest item is still flat, so
        /// only one flat item can wait at the end of the list. StgRandBS calls it for these checks
        /// and then builds its own item type.
        /// </summary>
        public virtual StgItemBase CreateStgItem(DateTime dt, decimal price)
        {
            X.MarketSymbol = 交易貨幣;
            if (listStgItem.Count != 0 && listStgItem.Last().狀態 == (int)enum狀態.空手) throw new Exception($"不該進這裡");

            return new StgItemBase { 進場日期 = dt, 進場價位 = price };
        }

        /// <summary>
        /// Removes the item and then persists, so the stored last item reflects the removal.
        /// </summary>
        public virtual async Task StopStgItem(StgItemBase sti, DateTime dt)
        {
            listStgItem.Remove(sti);
            await StoreItemsAndTrades();
        }

        public virtual void Start()
        {
            // Setting this to now lets the very first quote through the throttle.
            dtNextQuote = DateTime.Now;
            NextQuoteInterval = 報價間隔;
            NextQuoteOffset = 報價偏移;
        }

        public virtual async Task ExecQuote(QuoteEntry qe)
        {
            // Default behaviour removes flat items; iterating backwards keeps removals from
            // skipping the items not yet visited.
            for (int m = listStgItem.Count - 1; m >= 0; m--)
            {
                var sti = listStgItem[m];
                if (sti.狀態 == (int)enum狀態.空手) await StopStgItem(sti, qe.timestamp);
            }
        }

        public virtual async Task DoTrade(StgItemBase sti, int position, QuoteEntry qe, string msg, decimal filled = 0)
        {
            // Uses the position before this trade is added: live 2 and position -5 give |2 - 5| =
            // 3.
            sti.自下筆交易起的最大量 = Math.Max(sti.自下筆交易起的最大量, Math.Abs(sti.交易中部位 + position));

            AddStgInfo(sti, $"{msg}: {Math.Abs(position)} pos/sec.");

            var tr = new ClsTradeRecord { 時戳 = qe.timestamp, 商品 = Server, 部位 = position, 方向 = Math.Sign(position), 貨幣 = qe.symbol, 成交價 = qe.price, 報價 = qe.price, 成交量 = Math.Abs(filled) };
            sti.trades.Add(tr);

            sti.listTrade.Add(tr);
            listTrade.Add(tr);
            // Read after the record is added to the item's trades, then mapped by sign: positive
            // is 作多, negative is 作空, zero is 空手.
            sti.狀態 = sti.交易中部位 > 0 ? (int)enum狀態.作多 : sti.交易中部位 < 0 ? (int)enum狀態.作空 : (int)enum狀態.空手;

            // An unknown Server value places no order, but the trade is still recorded and stored.
            switch (Server)
            {
                case "ftx": await DoFtxOrder(tr); break;
                case "bnc": await DoBinanceMarketOrder(tr); break;
                case "okx": await DoTradeOkx(tr); break;
                case "sim": await DoTradeSim(tr); break;
            }

            await StoreItemsAndTrades();
        }

        public async Task DoFtxOrder(ClsTradeRecord tr)
        {
            // Tries up to 下單重試次數 times with a 1 second pause, logging each failure. The exception
            // from the last attempt is rethrown.
            for (int i = 1; ; i++) try { await Ftx.Market_orderAsync(marketSymbol: tr.貨幣, side: (tr.部位 > 0 ? OrderSide.Buy : OrderSide.Sell), size: Math.Abs(tr.部位), price: tr.報價); break; } catch (Exception x) { FileLog("log", "FTX未下單", x.Message); if (i == 下單重試次數) throw; await Task.Delay(1000); }
        }

        const int 下單重試次數 = 3;

        /// <summary>
        /// Makes a single attempt with no retry, unlike the FTX and Binance paths.
        /// </summary>
        public async Task DoTradeOkx(ClsTradeRecord tr)
        {
            await marketOrder(tr);
        }

        //模擬: 只記錄交易
        public Task DoTradeSim(ClsTradeRecord tr) => Task.CompletedTask;

        public async Task DoBinanceMarketOrder(ClsTradeRecord tr)
        {
            // Same retry pattern as DoFtxOrder: three attempts, a 1 second pause and a rethrow on
            // the last failure.
            for (int i = 1; ; i++) try { await marketOrder(tr); break; } catch (Exception x) { FileLog("log", "Binance未下單", x.Message); if (i == 下單重試次數) throw; await Task.Delay(1000); }
        }

        //先採取市價單
        public virtual async Task DoBuyOrder(StgItemBDS sti, int pos, QuoteEntry qe, string msg)
        {
            // A pending quantity takes priority over a freshly computed size; a size of 0 means no
            // order and no record.
            int filled = sti.掛單中部位 == 0 ? 計算口數(qe.price) : sti.掛單中部位;

            if (filled != 0)
            {
                sti.自cancel起的最大量 = Math.Max(sti.自cancel起的最大量, sti.掛單中部位 + filled);

                // Keeps the larger of the pending and computed quantity; when nothing is pending
                // this is just the computed size.
                filled = Math.Max(sti.掛單中部位, filled);

                if (X.Exchange == enumExchange.OKX)
                {
                    await Api.okxOrder(msg);
                    await DoTrade(sti, filled, qe, msg, filled);
                }
                else
                {
                    // Only the BTCUSDT and BTC-PERP symbols are handled outside OKX; other symbols
                    // record nothing.
                    if (X.MarketSymbol == "BTCUSDT")
                    {
                        await DoTrade(sti, filled, qe, msg, filled);
                        // The trade is recorded first, then a limit order is sent at the quote
                        // price.
                        await Api.LimitOrder(msg, X.MarketSymbol, filled, qe.price);
                    }

                    if (X.MarketSymbol == "BTC-PERP")
                    {
                        Console.WriteLine($"FTX市價下單中...{msg}  {X.Equity}  {filled}  {qe.price}");
                        Console.WriteLine($"FTX市價下單結束...{msg}");

                        await DoTrade(sti, filled, qe, msg, filled);
                    }
                }
            }
        }

        //與Buy相反
        public virtual async Task DoSellOrder(StgItemBDS sti, int pos, QuoteEntry qe, string msg)
        {
            // Same sizing as DoBuyOrder; the quantity is negated when recorded and sent.
            int filled = sti.掛單中部位 == 0 ? 計算口數(qe.price) : sti.掛單中部位;

            if (filled != 0)
            {
                sti.自cancel起的最大量 = Math.Max(sti.自cancel起的最大量, sti.掛單中部位 + filled);

                filled = Math.Max(sti.掛單中部位, filled);

                if (X.Exchange == enumExchange.OKX)
                {
                    await Api.okxOrder(msg);
                    await DoTrade(sti, -filled, qe, msg, filled);
                }
                else
                {
                    if (X.MarketSymbol == "BTCUSDT")
                    {
                        await DoTrade(sti, -filled, qe, msg, filled);
                        await Api.LimitOrder(msg, X.MarketSymbol, -filled, qe.price);
                    }

                    if (X.MarketSymbol == "BTC-PERP")
                    {
                        Console.WriteLine($"FTX市價下單中...{msg}  {X.Equity}  {filled}  {qe.price}");
                        Console.WriteLine($"FTX市價下單結束...{msg}");

                        await DoTrade(sti, -filled, qe, msg, filled);
                    }
                }
            }
        }

        public virtual async Task DoSquare(StgItemBase sti, QuoteEntry qe, string msg)
        {
            if (sti.交易中部位 != 0)
            {
                decimal filled = Math.Abs(sti.交易中部位);
                // Trades the opposite of the live position: 交易中部位 3 gives position -3 with filled
                // 3, which brings the item to 0.
                int position = sti.交易中部位 < 0 ? (int)filled : (int)-filled;

                if (X.Exchange == enumExchange.OKX)
                {
                    await Api.okxOrder(msg);
                    await DoTrade(sti, position, qe, msg, filled);
                }
                else
                {
                    if (X.MarketSymbol == "BTCUSDT")
                    {
                        await DoTrade(sti, position, qe, msg, filled);
                    }

                    if (X.MarketSymbol == "BTC-PERP")
                    {
                        Console.WriteLine($"FTX市價下單中...{msg}  {X.Equity}  {filled}  {qe.price}");
                        Console.WriteLine($"FTX市價下單結束...{msg}");

                        await DoTrade(sti, position, qe, msg, filled);
                    }
                }
            }
        }

        protected int 計算口數(decimal price)
        {
            // 固定口數 mode returns the configured count unchanged; any other mode sizes the order
            // from equity.
            return 部位管理 == enum部位管理.固定口數 ? 固定口數 : 口數計算((double)price);
        }

        private int 口數計算(double price)
        {
            // Minimum order unit is 0.0001, or 0.000001 for BTCUSDT, and the result is expressed
            // in these units.
            double minOrder = X.MarketSymbol == "BTC-PERP" ? 0.0001D : 0.0001D;

            minOrder = X.MarketSymbol == "BTCUSDT" ? 0.000001D : minOrder;

            //2_美元轉硬幣個1D|OKX最小單數是0.0001BTC
            double value = (double)資金淨值 * (double)槓桿倍數 / (double)口數大小倍率 / price;

            //計算總部位後，系統自動去除小數點後第7位(含)以下
            value = Math.Round(value, 7);

            // Example: equity 10000, leverage 2, multiplier 1 and price 20000 give 1.0 coin, which
            // is 10000 units of 0.0001. Any value below one unit returns 0.
            return value < minOrder ? 0 : (int)(value / minOrder);
        }

        public void 更新資金淨值(decimal value = 0)
        {
            // With no explicit value and no quote yet, the equity is left unchanged.
            if (value == 0 && 目前報價 == 0) return;

            if (value == 0)
            {
                // In leverage mode: cash 1000, 總口數 5, price 20000 and multiplier 0.0001 give 1000
                // + 5 * 20000 * 0.0001 = 1010. Other modes use cash only, and the price is floored
                // at 1.
                value = 部位管理 == enum部位管理.槓桿 ? 現金部位 + 總口數 * Math.Max(目前報價, 1) * 口數大小倍率 : 現金部位;
            }

            資金淨值 = value;
        }

        public void LoadDocument(DocumentSnapshot doc)
        {
            Dictionary<string, object> docData = doc.ToDictionary();

            PropertyInfo[] props = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (PropertyInfo prop in props)
            {
                // When StartWorker.ServerEnv is set it always wins over the stored Server value.
                if (prop.Name == "Server" && StartWorker.ServerEnv != null)
                {
                    prop.SetValue(this, StartWorker.ServerEnv);
                }
                else
                if (prop.CanWrite && docData.ContainsKey(prop.Name))
                {
                    Type type = Nullable.GetUnderlyingType(prop.PropertyType) is Type t ? t : prop.PropertyType;

                    // Nullable types are unwrapped first. Enums are rebuilt from their stored
                    // number and other values go through Convert.ChangeType; a stored null becomes
                    // null.
                    prop.SetValue(this, docData[prop.Name] == null ? null : type.IsEnum ? Enum.ToObject(type, docData[prop.Name]) : Convert.ChangeType(docData[prop.Name], type));
                }
            }

            StartWorker.SetUserAPI(this);

            // The snapshot must contain listStgItem; the dictionary indexer throws if the key is
            // absent.
            var list = (List<object>)docData["listStgItem"];

            foreach (Dictionary<string, object> dictStgItem in list)
            {
                // Each stored item is rebuilt through the overridable CreateStgItem, so subclasses
                // get their own item type. The item starts at the latest quote price until its
                // stored fields overwrite it.
                StgItemBase sti = CreateStgItem(DateTime.Now, LatestQuotePrice);

                foreach (string key in dictStgItem.Keys)
                {
                    // Only keys that match a field declared on StgItemBase are loaded; any other
                    // key is skipped.
                    FieldInfo? stg_field = typeof(StgItemBase).GetField(key, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (stg_field is null) continue;

                    if (key != "orders") sti.LoadField(key, dictStgItem[key]);

                    // The field is read after LoadField has filled it, and its ticks are appended
                    // to requiredTicks.
                    if (key == "ticksActualTrades" && stg_field.GetValue(sti) is IEnumerable<int> ticks)
                    {
                        foreach (var itm in ticks)
                            requiredTicks.Add(itm);
                    }

                    if (key == "orders")
                    {
                        var orders = new List<ClsOrder>();
                        stg_field.SetValue(sti, orders);

                        foreach (Dictionary<string, object> dictOrder in (List<object>)dictStgItem["orders"])
                        {
                            var order = new ClsOrder();

                            foreach (string k in dictOrder.Keys)
                            {
                                var info = typeof(ClsOrder).GetField(k, BindingFlags.Public | BindingFlags.Instance);
                                if (info is null) continue;
                                var val = dictOrder[k];

                                // Firestore returns numbers as double or long, so qty and price
                                // are converted to decimal; other fields are assigned as they
                                // come.
                                if (k == "qty" || k == "price") info.SetValue(order, Convert.ToDecimal(val));
                                else info.SetValue(order, val);
                            }

                            orders.Add(order);
                        }
                    }
                }

                listStgItem.Add(sti);
            }

            return;
        }

        public async Task StoreTime()
        {
            // Without a Firestore connection nothing is written.
            if (DB == null) return;

            Dictionary<string, object> d = new Dictionary<string, object>();
            d["時間"] = strNow;

            // Overwrites the document completely with only the current time string.
            await DB.Document($"strategy/{StartWorker.enumEnv}/{Utility.UserDocName}/{StartWorker.ExchangeTableRec}/BC_StgData/{Utility.strDate}_{StrategyName}_{StartWorker.RunningDate}").SetAsync(d, SetOptions.Overwrite);
        }

        public async Task StoreItemsAndTrades()
        {
            var stgData = new Dictionary<string, object>();

            // An empty list still writes a timestamp and an empty map under "listStgItem@0".
            if (listStgItem.Count == 0)
            {
                stgData.Add("time", DateTime.UtcNow);
                stgData.Add("listStgItem@" + listStgItem.Count, new Dictionary<string, object>());
            }
            else
            {
                stgData.Add("listStgItem@" + (listStgItem.Count - 1), listStgItem.Last().GetDict());
            }

            await Storefs.StgUpdateAsync(UserDocName, StartWorker.ExchangeTableRec, StrategyName + "_" + StartWorker.RunningDate, stgData, false);

            // Short pause between the item write and the trade write.
            await Task.Delay(100);
            
            if (listTrade.Count != 0)
            {
                var json = JsonConvert.SerializeObject(listTrade.Last());

                await DB.Document(StartWorker.DbTradeDoc)
                    .UpdateAsync(new Dictionary<string, object>
                    {
                        {
                            "strategyCount",
                            FieldValue.ArrayUnion("" + (listTrade.Count - 1) + " " + json)
                        }
                    });
            }
        }

        public void AddRequiredTick(int ts)
        {
            if (!requiredTicks.Contains(ts)) requiredTicks.Add(ts);
        }

        /// <summary>
        /// Allows only one ExecQuote at a time, so overlapping quotes wait instead of interleaving.
        /// </summary>
        readonly SemaphoreSlim quoteLock = new(1, 1);

        public async Task DoQuote(QuoteEntry qe)
        {
            if (qe.symbol != 交易貨幣) return;

            // Prices are updated before the lock and the throttle, so they stay current even for
            // quotes that are skipped.
            目前報價 = qe.price;
            LatestQuotePrice = qe.price;

            await quoteLock.WaitAsync();
            try
            {
                if (!TestAndSetNextQuote()) return;
                await ExecQuote(qe);
            }
            finally { quoteLock.Release(); }
        }

        //報價節流: 每 報價間隔 秒 (偏移 報價偏移 秒) 執行一次
        public bool TestAndSetNextQuote()
        {
            // Quotes arriving before the scheduled time are dropped rather than queued.
            if (DateTime.Now < dtNextQuote) return false;
            if (NextQuoteInterval <= 0) return true;

            var t = DateTime.Now.AddSeconds(-NextQuoteOffset);
            // Snaps to the next interval boundary after shifting by the offset. Interval 60,
            // offset 5 and now 10:00:37 give t = 10:00:32, floor(36032 / 60) = 600, and (601 * 60)
            // + 5 = 36065 s, which is 10:01:05.
            dtNextQuote = t.Date.AddSeconds((Math.Floor(t.TimeOfDay.TotalSeconds / NextQuoteInterval) + 1) * NextQuoteInterval + NextQuoteOffset);
            return true;
        }

        public string GetStatusInfo()
        {
            return $"{策略} {交易貨幣} 部位:{部位} 報價:{目前報價} 資金:{資金淨值}";
        }

        /// <summary>
        /// Timestamps the message with local time.
        /// </summary>
        public static void AddStgInfo(StgItemBase sti, string msg)
        {
            sti.infoList.Add(
                new StgItemBase.StgInfo
                {
                    dt = DateTime.Now,
                    info = msg
                });
        }

        public virtual bool IsLimitEnabled()
        {
            return false;
        }

        public virtual void ApplyOrderUpdate(long orderId, string state, decimal price, decimal partial_filled)
        {
            // Forwards the update to every item; StgBDS overrides this with its own matching and
            // remainder handling.
            foreach (StgItemBase sti in listStgItem)
            {
                sti.ApplyOrderUpdate(orderId, state, price, partial_filled);
            }
        }

        #endregion
    }
}
