using calbeTia;
using FtxApi;
using Google.Cloud.Firestore;
using Xunit;
using static QuantConnect.Brokerages.Ftx.FtxBrokerage;

namespace ftxWorker.Tests
{
    /// <summary>
    /// The strategies as the worker starts them (StartWorker.Start on the agent document), fed quotes,
    /// with the Firestore and FTX stand-ins underneath.
    /// </summary>
    public class StrategyTests
    {
        /// <summary>
        /// The agent document the worker starts from and stores its items in.
        /// </summary>
        static DocumentReference Agent => doc.Document("agent/" + Global.agentId);

        // a fresh world, the agent document's strategy fields changed by `set`, the strategy started
        static async Task<StgBase> Start(Dictionary<string, object> set)
        {
            TestEnv.Fresh();
            Global.account.LoadDocument(await Global.firestore.Get("user", "u001"));
            await Agent.UpdateAsync(set);
            return await Restart();
        }

        static async Task<StgBase> Restart()
        {
            // The strategy is read back from Global.workStrategy after the start.
            await StartWorker.Start(await Agent.GetSnapshotAsync());
            return Global.workStrategy;
        }

        static async Task Quote(StgBase stg, decimal price)
        {
            // The exchange price is set before the quote is handled, so a market order sent while
            // handling it fills at this price.
            ftx_RestApp.SetMarketPrice("BTC-PERP", price);
            await stg.ExecQuote(new QuoteEntry { timestamp = DateTime.Now, symbol = "BTC-PERP", price = price });
        }

        /// <summary>
        /// Net BTC-PERP size on the exchange, 0 when there is no position.
        /// </summary>
        static async Task<decimal> Exchange() => (await new ftx_RestApp(ftx_ApiCredentials.TestCredentials).AccountPosition()).FirstOrDefault(p => p.future == "BTC-PERP")?.netSize ?? 0;

        static async Task<List<object>> Stored(string field) => (await Agent.GetSnapshotAsync()).GetValue<List<object>>(field);

        /// <summary>
        /// Counts the entries of strategyCount in the trade document, used as the number of trades
        /// stored.
        /// </summary>
        static async Task<int> TradesInDb() => (await doc.Document(StartWorker.DbTradeDoc).GetSnapshotAsync()).GetValue<List<object>>("strategyCount").Count;

        [Fact]
        public async Task BDS_enters_and_exits_on_the_okx_path_and_stops_loss_on_the_ftx_path()
        {
            var stg = await Start(new() { ["Server"] = "okx" });      // item made at the market price 20000: 目標多 20002, 目標空 19998
            var sti = stg.listStgItem.Single();

            await Quote(stg, 20000);
            // 20000 reaches neither target, so no trade.
            Assert.Empty(stg.listTrade);

            await Quote(stg, 20010);                                    // at or above 目標多: DoBuyOrder
            Assert.Equal(1, stg.listTrade.Single().部位);
            Assert.Equal(1, await Exchange());

            await Quote(stg, 19990);                                    // a low after an up bar: 多出場價 = the recent low
            Assert.Equal(20000, ((StgItemBDS)sti).多出場價);
            await Quote(stg, 20000);                                    // through 多出場價
            Assert.Equal(-1, stg.listTrade.Last().部位);
            Assert.Contains(sti.infoList, i => i.info.StartsWith("以多出場價出場"));
            Assert.Equal(0, await Exchange());

            await Quote(stg, 20010);                                    // enters again
            Assert.Equal(new[] { 1, -1, 1 }, stg.listTrade.Select(t => t.部位));
            Assert.Equal(1, await Exchange());
            // All three trades are stored.
            Assert.Equal(3, await TradesInDb());

            await Agent.UpdateAsync("Server", "ftx");                   // the worker restarted on the FTX path: the long item comes back
            stg = await Restart();
            sti = stg.listStgItem.Single();
            // After restart the item holds the long position again.
            Assert.Equal(1, sti.交易中部位);

            // 20010 * (1 - 0.003) = 19949.97, and 19900 is below it.
            await Quote(stg, 19900);                                    // through 停損價 20010 * (1 - 0.003)
            Assert.Equal(-1, stg.listTrade.Single().部位);
            Assert.Contains(sti.infoList, i => i.info.StartsWith("直接停損"));
            Assert.Equal((int)enum狀態.空手, sti.狀態);
            Assert.Equal(0, await Exchange());
            // The stored item holds all four trades from both runs.
            Assert.Equal(4, ((List<object>)((Dictionary<string, object>)(await Stored("listStgItem"))[0])["trades"]).Count);
        }

        [Fact]
        public async Task RandBS_opens_and_closes_random_positions_and_records_every_trade()
        {
            // A fixed seed makes the random entries and exits repeat from run to run.
            Utility.rnd = new Random(1);
            var stg = await Start(new() { ["strategy"] = "StgRandBS" });      // 最多口數 10, 進場機率 0.5 (seed)

            // Twenty quotes, each one higher: 20000, 20001, and so on.
            for (int i = 0; i < 20; i++) await Quote(stg, 20000 + i);

            var trades = stg.listTrade.Select(t => t.部位).ToList();
            Assert.True(trades.Count >= 4);
            Assert.Contains(trades, p => p > 0);
            // The first trade opens a position, so only a later one can be a sale.
            Assert.Contains(trades.Skip(1), p => p < 0);
            Assert.All(trades, p => Assert.NotEqual(0, p));
            // The trades add up to the strategy's position and to the exchange's.
            Assert.Equal(trades.Sum(), stg.部位);
            Assert.Equal(trades.Sum(), await Exchange());
            Assert.Equal(trades.Count, await TradesInDb());
        }

        [Fact]
        public async Task BDS_order_updates_complete_a_closed_order_and_place_the_rest_of_a_partial_fill()
        {
            var stg = await Start(new() { ["Server"] = "okx", ["固定口數"] = 2 });
            var sti = stg.listStgItem.Single();

            // A buy of 2 at 19000, below the market, stays open.
            await Api.LimitOrder("test", "BTC-PERP", 2, 19000);         // rests open, followed by the item
            var first = sti.orders.Single().orderId;
            // The task is completed from the order's closed update; the entry is then removed.
            var done = FtxProcess.wsOrderRunId[first].Task;
            await Api.CancelOrder("BTC-PERP", long.Parse(first));      // its "closed" update comes later
            // The closed update must arrive within 3 s.
            Assert.Same(done, await Task.WhenAny(done, Task.Delay(3000)));
            Assert.False(FtxProcess.wsOrderRunId.ContainsKey(first));
            await Task.Delay(100);                                      // the update handler is done with it

            await Quote(stg, 20000);
            await Quote(stg, 20010);                                    // the strategy holds 2
            Assert.Equal(2, await Exchange());

            await Api.LimitOrder("test", "BTC-PERP", 1, 19500);         // the item's second order: its own size (1), not the first's (2), decides
            ftx_RestApp.SetMarketPrice("BTC-PERP", 19500);              // it fills 1 of the 2: the remaining 1 goes at market (FTX限價或市價單 = 2)
            // 2 held + 1 filled at 19500 + the remaining 1 at market = 4.
            Assert.Equal(4, await Exchange());

            stg = await Start(new() { ["Server"] = "okx", ["固定口數"] = 2 });
            await Quote(stg, 20000);
            // A fall after the quote at 20000 makes the strategy short 2, so the exchange shows -2
            // before the order.
            await Quote(stg, 19990);                                    // the strategy is short 2: the rest is sold
            await Api.LimitOrder("test", "BTC-PERP", -1, 20500);
            ftx_RestApp.SetMarketPrice("BTC-PERP", 20500);
            // -2 held - 1 filled - the remaining 1 sold at market = -4.
            Assert.Equal(-4, await Exchange());
        }

        [Fact]
        public async Task BDS_stop_count_and_stop_states_off_the_okx_path()
        {
            var stg = await Start(new() { ["Server"] = "ftx" });
            var sti = (StgItemBDS)stg.listStgItem.Single();

            sti.停損狀態 = enum停損狀態.停損;                              // stopped once less than 最多停損次數 (1): enters again
            await Quote(stg, 20010);
            Assert.Equal((enum停損狀態.停損, (int)enum方向.多), (sti.停損狀態, sti.方向));
            (sti.方向, sti.停損次數) = (0, 1);                              // 最多停損次數 reached: the stop holds
            await Quote(stg, 20010);
            Assert.Equal((enum停損狀態.停損中, 0), (sti.停損狀態, sti.方向));

            // short after a long signal, the last stop was short (方向停損 空), stop state not 停損結束: the short is closed
            (sti.停損狀態, sti.停損次數, sti.狀態, sti.方向, sti.方向停損) = (enum停損狀態.空, 0, (int)enum狀態.作空, (int)enum方向.多, (int)enum方向.空);
            // The last trade is a short, which the short-after-stop rule looks at.
            sti.trades.Add(new ClsTradeRecord { 部位 = -1, 成交價 = 20000 });
            // No bar history is left to set exit prices on this quote.
            Api.KBars.Clear();
            await Quote(stg, 19900);
            Assert.Equal(1, stg.listTrade.Last().部位);
            Assert.Contains(sti.infoList, i => i.info.StartsWith("上一單停損后反方向做多"));
            Assert.Equal(1, await Exchange());
        }

        [Fact]
        public async Task Quotes_arriving_together_run_one_after_the_other()
        {
            var stg = await Start(new() { ["Server"] = "okx" });
            await Quote(stg, 20000);
            await Quote(stg, 20010);
            await Quote(stg, 19990);                                    // long, 多出場價 20000
            QuoteEntry Q(decimal price) => new() { timestamp = DateTime.Now, symbol = "BTC-PERP", price = price };
            // Both quotes start together; the recorded order 1, -1, 1 shows they are handled one
            // after the other.
            await Task.WhenAll(stg.DoQuote(Q(20000)), stg.DoQuote(Q(20010)));     // exits, then enters again
            Assert.Equal(new[] { 1, -1, 1 }, stg.listTrade.Select(t => t.部位));
            Assert.Equal(3, await TradesInDb());
        }

        [Fact]
        public async Task A_refused_order_ends_in_an_error_after_a_few_tries_on_the_ftx_and_bnc_paths()
        {
            var stg = await Start(new() { ["Server"] = "ftx" });
            foreach (var server in new[] { "ftx", "bnc" })
            {
                stg.Server = server;
                // Runs on the thread pool so a blocking retry cannot hang the test past the
                // timeout below.
                var trade = Task.Run(() => stg.DoTrade(stg.listStgItem.Single(), 1, new QuoteEntry { timestamp = DateTime.Now, symbol = "LUNA-PERP", price = 1 }, "disabled market"));
                // The tries must end within 10 s.
                Assert.Same(trade, await Task.WhenAny(trade, Task.Delay(10000)));
                Assert.Equal("market LUNA-PERP is disabled", (await Assert.ThrowsAnyAsync<Exception>(() => trade)).Message);
            }
        }

        [Fact]
        public async Task Items_stored_by_StoreItemsAndTrades_come_back_through_LoadDocument()
        {
            var stg = await Start(new() { ["Server"] = "okx" });
            // A sell of 1 at 21000, above the market, stays open and is followed by the item.
            await Api.LimitOrder("test", "BTC-PERP", -1, 21000);
            await Quote(stg, 20000);
            await Quote(stg, 19990);                                    // below 目標空: sells, the item is stored
            var before = (StgItemBDS)stg.listStgItem.Single();

            // Restart builds new items from what StoreItemsAndTrades stored.
            var after = (StgItemBDS)(await Restart()).listStgItem.Single();

            Assert.NotSame(before, after);
            Assert.Equal((int)enum狀態.作空, after.狀態);
            Assert.Equal(-1, after.交易中部位);
            Assert.Equal((int)enum方向.空, after.方向);
            Assert.Equal(20000, after.進場價位);
            Assert.Equal(19990, after.最近進場價);
            Assert.Equal(before.infoList.Select(i => i.info), after.infoList.Select(i => i.info));
            var order = after.orders.Single();
            // The open order comes back with its id, size, price and coin.
            Assert.Equal((before.orders[0].orderId, 1m, 21000m, "BTC-PERP"), (order.orderId, order.qty, order.price, order.coin));
        }

        [Fact]
        public async Task Sizing_capital_and_quote_throttle_rules()
        {
            // Puts the quote time half an hour from now: at 10:15:00, 36900 s + 1800 = 38700, mod
            // 3600 = 2700, so quotes are due at 45 minutes past each hour.
            var offset = ((int)DateTime.Now.TimeOfDay.TotalSeconds + 1800) % 3600;     // the next quote time is about 30 minutes away
            var stg = await Start(new() { ["Server"] = "sim", ["報價間隔"] = 3600, ["報價偏移"] = offset, ["固定口數"] = 3, ["部位管理"] = 1 });
            var sti = (StgItemBDS)stg.listStgItem.Single();
            // 部位管理 set to 1 reads back as 槓桿.
            Assert.Equal(enum部位管理.槓桿, stg.部位管理);                   // an enum setting stored as a number
            stg.部位管理 = enum部位管理.固定口數;
            QuoteEntry Q(string symbol, decimal price) => new QuoteEntry { timestamp = DateTime.Now, symbol = symbol, price = price };

            stg.更新資金淨值();                                          // no quote yet: unchanged
            Assert.Equal(10000, stg.資金淨值);

            await stg.DoQuote(Q("BTC-PERP", 20100));
            Assert.StartsWith("拉高20100", sti.infoList.Last().info);     // ran: 20100 is above 目標多
            await stg.DoQuote(Q("BTC-PERP", 20200));
            Assert.Single(sti.infoList);                                  // throttled until the next quote time
            Assert.True(stg.dtNextQuote > DateTime.Now);
            // The next quote time falls on the offset within the hour.
            Assert.Equal(0, (stg.dtNextQuote.TimeOfDay.TotalSeconds - offset + 3600) % 3600);
            await stg.DoQuote(Q("ETH-PERP", 1500));
            Assert.Equal(20200, stg.目前報價);                             // other symbols are ignored

            await stg.DoBuyOrder(sti, 0, Q("BTC-PERP", 20000), "固定口數");      // sim: recorded only
            stg.部位管理 = enum部位管理.槓桿;                               // 10000 * 1 / 1 / 20000 = 0.5 BTC = 5000 x 0.0001
            await stg.DoSellOrder(sti, 0, Q("BTC-PERP", 20000), "槓桿");
            Assert.Equal(new[] { 3, -5000 }, stg.listTrade.Select(t => t.部位));
            // On the sim path the exchange never sees an order.
            Assert.Equal(0, await Exchange());

            stg.現金部位 = 1000;
            stg.更新資金淨值();                                          // 槓桿: cash + 總口數 * price * 口數大小倍率
            // 1000 is the cash just set and 20200 the last quote.
            Assert.Equal(1000 + 4997 * 20200, stg.資金淨值);
            stg.部位管理 = enum部位管理.固定口數;
            stg.更新資金淨值();
            Assert.Equal(1000, stg.資金淨值);
            // A given value replaces the computed one.
            stg.更新資金淨值(1234);
            Assert.Equal(1234, stg.資金淨值);
        }
    }
}
