using calbeTia;
using FtxApi;
using Google.Cloud.Firestore;
using QuantConnect.Brokerages.Ftx;
using Xunit;

namespace ftxWorker.Tests
{
    /// <summary>
    /// ClsAgent as Program joins it: account from user/u001, LoadWorkerData("ftx.01"), DoLogin; Firestore and FTX stand-ins underneath.
    /// </summary>
    public class AgentTests
    {
        static readonly ftx_RestApp exchange = new(ftx_ApiCredentials.TestCredentials);
        static DocumentReference Worker => clsMGT.doc.Collection("workers").Document(TestEnv.WorkerId);
        /// <summary>
        /// Formats the wall-clock time in Taipei Standard Time as HH:mm, the form written into
        /// entryTime and exitTime; a negative argument gives a time in the past.
        /// </summary>
        static string Taipei(int minutes) => DateTime.UtcNow.AddMinutes(minutes).ConvertTimezone("Taipei Standard Time").ToString("HH:mm");

        // fresh world, the account and the worker loaded as Program does; s01 (BTC-PERP) scheduled from/to minutes from now
        static async Task Start(int entry = 10, int exit = 20, bool login = true)
        {
            TestEnv.Fresh();
            // Emptied under the same lock LastOrder takes, so LastOrder finds only orders placed
            // by the current test.
            lock (mg.lockObj) mg.dictRestful.Clear();
            // entryTime and exitTime have minute resolution; near the end of a minute the wait
            // lets the minute roll over first, so the scheduled minute still matches when the
            // strategy is checked.
            if (DateTime.UtcNow.Second > 55) await Task.Delay(6000);
            await clsMGT.doc.Document("strategies/s01").UpdateAsync(new Dictionary<string, object> { { "entryTime", Taipei(entry) }, { "exitTime", Taipei(exit) } });
            Global.account.LoadDocument(await Global.firestore.Get("user", "u001"));
            await Global.firestore.LoadWorkerData(TestEnv.WorkerId);
            if (login) await Global.agent.DoLogin(Global.account);
        }

        /// <summary>
        /// Zero when the exchange reports no position for the market, so a closed position and one
        /// never opened read the same.
        /// </summary>
        static async Task<decimal> Position(string market) => (await exchange.AccountPosition()).FirstOrDefault(p => p.future == market)?.netSize ?? 0;

        static async Task<List<Dictionary<string, object>>> Docs(CollectionReference c) => (await c.GetSnapshotAsync()).Documents.Select(d => d.ToDictionary()).ToList();

        /// <summary>
        /// Polls at most 100 times, 50 ms apart (about 5 s), and returns without failing when the
        /// condition never holds; the assertion after it reports the failure.
        /// </summary>
        static async Task Until(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        }

        static Restful LastOrder(string market)
        {
            // The last matching entry in enumeration order, or null when none is recorded for the
            // market.
            lock (mg.lockObj) return mg.dictRestful.Values.OfType<Restful>().LastOrDefault(r => r.symbol == market);
        }

        /// <summary>
        /// Price 0 is what the market-order calls receive; each order gets a new orderUid, so
        /// repeated orders in one test stay distinct.
        /// </summary>
        static ClsOrder Order(string market, bool isLong, decimal price = 0) => new() { symbol = market, isLong = isLong, price = price, contractName = "c01", orderUid = Guid.NewGuid().ToString() };

        [Fact]
        public async Task Login_sets_up_the_worker_and_catches_up_the_strategies()
        {
            // Entry at the current minute, so login's catch-up sees s01 due.
            await Start(entry: 0, exit: 30);

            Assert.True(Global.agent.IsLogin);
            Assert.True(mg.pTimer.Enabled);
            var w = (await Worker.GetSnapshotAsync()).ToDictionary();
            Assert.IsType<DateTime>(w["last_login"]);
            // funds is stored as the string form of the account value, not as a number.
            Assert.Equal((await exchange.GetAccountInfo()).TotalAccountValue.ToString(), w["funds"]);
            string status = null;
            FtxBrokerage.Edit(env => status = env.ServerStatus1);
            Assert.Equal("ready", status);
            // ETH-PERP starts at 0.5; the later tests read the same 0.5 back as the untouched
            // position.
            Assert.Equal(0.5m, clsMGT.OriginalPosition["ETH-PERP"].initialSize);
            // catch-up: s01's entry minute is now, BTC-PERP has no position -> the entry is recorded under the strategy
            Assert.Equal("s01", Assert.Single(mg.Strategies).strategyId);
            var trade = (await clsMGT.doc.Document("strategies/s01/trades/ftx.01.s01").GetSnapshotAsync()).ToDictionary();
            Assert.Equal("BTC-PERP", trade["symbol"]);
            await Global.agent.DoLogout();
        }

        [Fact]
        public async Task Market_order_closes_a_position_records_an_entry_or_refuses_a_disabled_market()
        {
            await Start();
            // A short market order on the long 0.5 ETH position brings it to zero.
            var result = await Global.agent.DoMarketOrder(Order("ETH-PERP", false));
            Assert.Equal(0m, await Position("ETH-PERP"));
            // The ledger row for the market's total shows 0 after the close.
            Assert.Contains("*Total\tETH-PERP\t \t \t \t \t \t \t 0\t \t \t \t \t \t ", mg.ls校對紀錄);

            await Global.agent.DoMarketOrder(Order("BTC-PERP", true));   // no position, s01 not in session: ad hoc
            Assert.Contains(await Docs(Worker.Collection("trades")), t => (string)t["symbol"] == "BTC-PERP" && (string)t["info"] == "ad hoc execution");
            // Entry five minutes ago with exit still 20 minutes ahead puts s01 in session once
            // StrategiesExecute runs.
            await clsMGT.doc.Document("strategies/s01").UpdateAsync("entryTime", Taipei(-5));
            await clsMGT.StrategiesExecute();
            await Global.agent.DoMarketOrder(Order("BTC-PERP", true));   // s01 in session: recorded under s01
            Assert.Equal(0.0002, (await clsMGT.doc.Document("strategies/s01/trades/ftx.01.s01").GetSnapshotAsync()).GetValue<double>("quantity"));
            Assert.Equal(0m, await Position("BTC-PERP"));

            // LUNA-PERP is refused: nothing reaches the exchange, only a WARNING message under the
            // worker.
            await Global.agent.DoMarketOrder(Order("LUNA-PERP", true));
            Assert.Contains(await Docs(Worker.Collection("message")), m => (string)m["category"] == "WARNING" && (string)m["message"] == "LUNA-PERP can not trade");
            await Global.agent.DoLogout();
        }

        [Fact]
        public async Task Limit_order_rests_at_its_price_until_marketable()
        {
            await Start();
            await Global.agent.DoLimitOrder(Order("ETH-PERP", false, 1600m));
            // createdAt stays at DateTime.MinValue until the exchange has replied, so the wait
            // ends once the order exists on the exchange.
            await Until(() => LastOrder("ETH-PERP")?.createdAt > DateTime.MinValue);
            var order = await exchange.GetOrderStatus(LastOrder("ETH-PERP").id);
            // Size 0.5 shows the limit order is sized to the whole ETH position.
            Assert.Equal(("open", "sell", 1600m, 0.5m), (order.status, order.side, order.price, order.size));
            // While the order rests, the position is unchanged.
            Assert.Equal(0.5m, await Position("ETH-PERP"));
            ftx_RestApp.SetMarketPrice("ETH-PERP", 1600m);
            Assert.Equal(0m, await Position("ETH-PERP"));
            await Global.agent.DoLogout();
        }

        [Fact]
        public async Task Cancel_one_or_all_and_record_the_outcome()
        {
            await Start();
            var detail = Worker.Collection("校對紀錄").Document("FFFFFFFF").Collection("detail");
            // The same flow runs twice: cancelling by the order's id, then with "all".
            foreach (var id in new[] { "one", "all" })
            {
                await Global.agent.DoLimitOrder(Order("ETH-PERP", false, 1600m));
                await Until(() => LastOrder("ETH-PERP")?.createdAt > DateTime.MinValue);
                var order = LastOrder("ETH-PERP");
                await Global.agent.DoCancelOrder("ETH-PERP", id == "one" ? order.id.ToString() : "all");
                Assert.Equal("closed", (await exchange.GetOrderStatus(order.id)).status);
                var row = (await detail.Document(order.id.ToString()).GetSnapshotAsync()).ToDictionary();
                // size 0.0 and positionAfter 0.5 record that nothing filled before the cancel.
                Assert.Equal(("ETH-PERP", "Limit", false, 0.0, 0.5), ((string)row["symbol"], (string)row["type"], (bool)row["orderIsLong"], (double)row["size"], (double)row["positionAfter"]));
            }
            Assert.Equal(0.5m, await Position("ETH-PERP"));

            var oc = new clsOrderControl("ETH-PERP", "s01");           // cancelled before the exchange's reply: waits for it
            oc.DoLimitOrderFTX(0.5m, 1600m, "ETH-PERP", 0, 1, 0, "s01");
            // Blocks until the order sent by DoLimitOrderFTX is available, so its id can be
            // checked after Cancel.
            var sent = oc.Current.Result;
            await oc.Cancel();
            Assert.Equal("closed", (await exchange.GetOrderStatus(sent.id)).status);
            await Global.agent.DoLogout();
        }

        [Fact]
        public async Task Save_trade_record_writes_the_csv()
        {
            // No login: exporting the trade record needs no broker.
            await Start(login: false);
            lock (clsMGT.lockLS校對紀錄) mg.ls校對紀錄.Add("s01\tBTC-PERP\tline");
            var time = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            // One detail row: a limit buy from 0 to 0.01, which the export renders as the last CSV
            // line.
            await Worker.Collection("校對紀錄").Document("s01").Collection("detail").Document("d1").SetAsync(new
            {
                symbol = "BTC-PERP", time, positionBefore = 0, positionAfter = 0.01, size = 0.01, type = "Limit", orderIsLong = true, price = 20000, orderFillPrice = 19999.5, orderId = 42
            });
            await Global.agent.DoSaveTradeRecord("t1");

            // The file sits in a folder named after the current Taipei date.
            var date = DateTime.UtcNow.ConvertTimezone("Taipei Standard Time").ToString("yyyy-MM-dd");
            var lines = File.ReadAllLines(@"c:\ftpdata\temp" + @"\" + date + @"\t1.csv");
            Assert.Equal("策略,商品,成交時間,方向,下單類別,進出場,委託價,成交價,數量,委託單號", lines[0]);
            Assert.Contains("s01\tBTC-PERP\tline", lines);
            // BUY comes from orderIsLong, L from type Limit, Open from a position moving from 0 to
            // 0.01; the time 03:04:05 UTC is shown as 11:04:05, eight hours ahead in Taipei.
            Assert.Equal("s01,BTC-PERP,01/02 11:04:05,BUY,L,Open,20000,19999.5,0.01,42", lines[^1]);
            Assert.Contains(await Docs(Worker.Collection("message")), m => (string)m["message"] == "匯出交易紀錄檔 t1.csv");
        }

        [Fact]
        public async Task Sixth_heartbeat_timeout_reports_checks_in_and_logs_in_again()
        {
            await Start();
            var firstLogin = (await Worker.GetSnapshotAsync()).GetValue<DateTime>("last_login");
            // Five timeouts stay below the limit: no ERROR message yet.
            for (int i = 0; i < 5; i++) await Global.agent.IncTimeout();
            Assert.DoesNotContain(await Docs(Worker.Collection("message")), m => (string)m["category"] == "ERROR");
            // Gives the clock time to move so the new last_login can be later than the first.
            await Task.Delay(20);
            await Global.agent.IncTimeout();

            Assert.Contains(await Docs(Worker.Collection("message")), m => (string)m["category"] == "ERROR" && (string)m["message"] == "到達最大心跳逾時次數");
            var w = await Worker.GetSnapshotAsync();
            // Checking in writes the current process id to the worker document.
            Assert.Equal(Environment.ProcessId, w.GetValue<int>("processId"));
            Assert.True(w.GetValue<DateTime>("last_login") > firstLogin);
            Assert.True(Global.agent.IsLogin && mg.pTimer.Enabled);
            await Global.agent.DoLogout();
        }

        [Fact]
        public async Task Keep_alive_then_logout_stops_the_timer()
        {
            await Start();
            // Keep-alive stamps updatedAt on the worker document.
            await Global.agent.DoKeepAlive();
            Assert.IsType<DateTime>((await Worker.GetSnapshotAsync()).ToDictionary()["updatedAt"]);
            await Global.agent.DoLogout();
            Assert.False(mg.pTimer.Enabled);
            Assert.False(Global.agent.IsLogin);
        }

        [Fact]
        public async Task Worker_account_and_strategy_data_set_the_environment()
        {
            await Start(login: false);
            string workerId = null, exchangeName = null, member = null;
            // Edit passes the environment to a callback, so the values are copied out inside it.
            FtxBrokerage.Edit(env => (workerId, exchangeName, member) = (env.WorkerId, env.MyExchange, env.会员));
            Assert.Equal(("ftx.01", "FTX", "m001"), (workerId, exchangeName, member));
            // Nothing is loaded into Position before a login.
            Assert.Empty(FtxBrokerage.Position);
            var w = await Worker.GetSnapshotAsync();
            Assert.Equal(("m001", "u001"), (w.GetValue<string>("会员"), w.GetValue<string>("email")));
            await Worker.UpdateAsync("account", "none");                // no such account: loading the worker fails
            await Assert.ThrowsAnyAsync<Exception>(() => Global.firestore.LoadWorkerData(TestEnv.WorkerId));

            var s = clsMGT.doc.Document("strategies/s02");
            await s.SetAsync(new { type = "Derivative", symbol = "BTC-PERP" });
            await Global.firestore.LoadStrategyData(await s.GetSnapshotAsync());
            // capacityIdx follows the strategy's symbol: 40 for BTC-PERP.
            Assert.Equal(40m, FtxBrokerage.capacityIdx);
            await s.SetAsync(new { type = "Derivative", symbol = "XRP-PERP" });
            await Global.firestore.LoadStrategyData(await s.GetSnapshotAsync());
            Assert.Equal(20m, FtxBrokerage.capacityIdx);   // Nikkei225
            // Redefining the Nikkei225 entry with an unknown symbol makes the next load throw.
            await FtxBrokerage.baseDocument.Collection("coinlist").Document("Nikkei225").SetAsync(new { symbol = "none", capacity = 20 });
            var ex = await Assert.ThrowsAsync<Exception>(async () => await Global.firestore.LoadStrategyData(await s.GetSnapshotAsync()));
            Assert.Equal("Nikkei225 幣種未定義！", ex.Message);
        }

        [Fact]
        public async Task Strategies_of_one_minute_all_run_when_an_order_call_fails()
        {
            // Both strategies are due at the current minute; the test checks that a throwing order
            // call for one does not keep the other from running.
            await Start(login: false);                                  // no broker: every order call throws
            await clsMGT.doc.Document("strategies/s02").SetAsync(new { workerId = TestEnv.WorkerId, symbol = "ETH-PERP", entryTime = Taipei(0), exitTime = Taipei(30), contractName = "c02" });
            await clsMGT.doc.Document("strategies/s01").UpdateAsync("entryTime", Taipei(0));
            await clsMGT.StrategiesExecute();
            foreach (var id in new[] { "s01", "s02" })
                Assert.True((await clsMGT.doc.Document("strategies/" + id).GetSnapshotAsync()).ToDictionary().ContainsKey("lastRun"));
        }

        [Fact]
        public async Task Order_rules_cut_close_to_position_hedge_and_settle()
        {
            await Start();
            // a long close order on a long position is cut to the position: the settled order records -0.5 at 1500
            await Global.agent.DoMarketOrder(Order("ETH-PERP", true));
            Assert.Equal(0m, await Position("ETH-PERP"));
            Assert.Contains(await Docs(Worker.Collection("message")), m => (string)m["message"] == "ETH-PERP ,平倉單大於庫存 ! 以庫存為準");
            // The ledger row ends with side S, size -0.5 and price 1500.0.
            Assert.Contains(mg.ls校對紀錄, l => l.StartsWith("\tETH-PERP\t") && l.EndsWith("\tS\t \t \t \t \t \t -0.5\t1500.0"));
            // The settled fill price is kept as the market's entryPriceLo.
            Assert.Equal(1500m, PropertyEntry.Get("ETH-PERP").entryPriceLo);

            // the hedge branch moves the position to the initial size; nothing to send is "Void"
            var oc = new clsOrderControl("BTC-PERP", "s01");
            // Current position 0 and initial size 0.3: an order is sent and the call reports
            // Success.
            Assert.Equal("Success", oc.DoMarketOrderHedge(0, "BTC-PERP", 0.3m, 1, 0, "s01", true));
            // Waits for the exchange's reply before reading the position.
            await Until(() => oc.Current.Result.createdAt > DateTime.MinValue);
            Assert.Equal(0.3m, await Position("BTC-PERP"));
            // Position already at the initial size: nothing to send.
            Assert.Equal("Void", oc.DoMarketOrderHedge(0.3m, "BTC-PERP", 0.3m, 1, 0, "s01", true));
            await Global.agent.DoLogout();
        }
    }
}
