/*
 * Implements the broker over the exchange REST client ftx_RestApp. Login builds a static client
 * shared by all instances and snapshots each future's starting net size in
 * clsMGT.OriginalPosition, which the order methods read as initialSize. Market orders either
 * record entry trades or run a multi-step close loop, and limit orders record trades and send one
 * limit order. Fills are reconciled by DecreaseQuantityOfDict, which settles Restful entries in
 * mg.dictRestful, appends rows to mg.ls校對紀錄 and a daily CSV, and widens PropertyEntry entry
 * prices. Cancels are followed by watching order-change events and writing 校對紀錄 detail documents,
 * which ClsAgent.DoSaveTradeRecord later exports.
 */
using FtxApi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using static QuantConnect.Brokerages.Ftx.FtxBrokerage;
using QuantConnect.Brokerages.Ftx.Messages;
using Newtonsoft.Json;
using System.Numerics;
using System.Security.Authentication;
using Google.Api;
using System.Net.Http;
using static System.Math;
using Google.Rpc;

namespace calbeTia
{
    public class ClsBrokerFtx : ClsBroker
    {
        // 換行模式：定量成交還剩餘多少 且 最後一筆成交超過 xx % ，xx 假設 20

        public static ftx_RestApp api;

        /// <summary>
        /// Only stores the account. DoLogin must run before any order method, because it builds the
        /// static api client they all use.
        /// </summary>
        public ClsBrokerFtx(ClsAccount account)
        {
            _account = account;
        }

        // 以帳號的 key/secret 建立交易所連線，記錄登入時的部位
        public async Task apiSetting()
        {
            // api is static, so every ClsBrokerFtx instance shares the client of the latest login.
            api = new ftx_RestApp(new ftx_ApiCredentials(_account.APIKey, _account.Secret));
            // Cleared before refilling so futures without a current position drop out. Each stored
            // netSize becomes initialSize in DoMarketOrder and DoLimitOrder, which use 0 for
            // unlisted futures.
            clsMGT.OriginalPosition.Clear();
            foreach (var p in await api.AccountPosition())
            {
                clsMGT.OriginalPosition[p.future] = new InitialPosition { initialSize = p.netSize };
            }
        }

        // 跟隨 client 的 orders 頻道中該商品的委託變化
        public async Task<List<FtxOrder>> goWs(string productCode, ftx_RestApp client)
        {
            // The list is returned at once and filled in the background by the handler. Readers
            // must lock on it while events may still arrive, as orderControl_WebsocketResponse
            // does through result.newWs.
            var ls = new List<FtxOrder>();
            Action<FtxOrder> onOrder = o =>
            {
                // Keeps only events whose market equals productCode; events for other markets on
                // the same client are ignored.
                if (o.market == productCode) lock (ls) ls.Add(o);
            };
            client.OrderChanged += onOrder;
            // Detaches the handler after 5 s without awaiting that delay, so the list gathers
            // about 5 s of order events.
            _ = Task.Delay(5000).ContinueWith(_ => client.OrderChanged -= onOrder);
            return ls;
        }

        // 等待撤單的 closed 回報(最多約 3 秒)，寫入校對紀錄
        public async Task orderControl_WebsocketResponse(string symbol, IFtxResult result)
        {
            List<FtxOrder> closed = new();
            // Polls every 100 ms, at most 30 times (about 3 s), until the closed list is non-empty
            // and has the same count on two polls in a row. Counts 0, 2, 2 stop after the third
            // poll; if nothing closes, all 30 polls run.
            for (int i = 0, n = -1; i < 30 && (closed.Count == 0 || closed.Count != n); i++)
            {
                n = closed.Count;
                await Task.Delay(100);
                // Takes the same lock on the shared list that goWs's handler takes when adding.
                lock (result.newWs) closed = result.newWs.Where(o => o.status == "closed").ToList();
            }
            // pos is the exposure after the cancel, so each record back-computes positionBefore as
            // pos - size. With pos 3 and a closed buy that filled 1, positionBefore is 2.
            var pos = clsExecution.GetExposure(symbol);
            foreach (var o in closed)
            {
                Restful rest;
                // Finds the Restful entry with the same order id under mg.lockObj; rest is null
                // when none matches.
                lock (mg.lockObj) rest = mg.dictRestful.Values.FirstOrDefault(r => r.id == o.id) as Restful;
                var size = o.side == "buy" ? o.filledSize : -o.filledSize;
                log.Debug($"撤單 {o.id} {o.market} filled:{size}");
                // Records are grouped by the entry's strategyId, or "FFFFFFFF" when none is found,
                // and keyed by order id, so a repeated report for the same order overwrites its
                // record. type maps "limit" to "Limit" and anything else to "Market".
                await clsMGT.doc.Collection("workers").Document(clsMGT.workerId).Collection("校對紀錄").Document(string.IsNullOrEmpty(rest?.strategyId) ? "FFFFFFFF" : rest.strategyId)
                    .Collection("detail").Document(o.id.ToString()).SetAsync(new Dictionary<string, object>{
                        { "symbol", o.market },
                        { "time", o.createdAt },
                        { "positionBefore", pos - size },
                        { "positionAfter", pos },
                        { "size", size },
                        { "type", o.type == "limit" ? "Limit" : "Market" },
                        { "orderIsLong", o.side == "buy" },
                        { "price", o.price },
                        { "orderFillPrice", o.avgFillPrice },
                        { "orderId", o.id },
                });
            }
        }

        public void AddServerInfo(string msg)
        {
            // Appends a new line with the UTC time stamp and msg to env.ServerInfo.
            Edit(env => env.ServerInfo += $"\n" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss ") + msg);
        }

        public override async Task<bool> DoLogin()
        {
            // The agent lookup by account email sits outside the try, so a missing entry throws
            // KeyNotFoundException to the caller instead of returning false.
            _agent = clsAgents.dictAgent[_account.email];

            try
            {
                await apiSetting();
                // Resets the server status: start time to now, ServerInfo to the Taipei-time start
                // line, and status to "ready".
                Edit(env => {
                    env.ServerStartTime0 = DateTime.UtcNow;
                    env.ServerWorkerId = "";
                    env.ServerStartTime = env.ServerStartTime0;
                    env.ServerInfo = env.ServerStartTime.ConvertTimezone("Taipei Standard Time").ToString("yyyy-MM-dd HH:mm:ss ") + "程式啟動";
                    env.ServerStatus1 = "ready";
                });
                await clsMGT.doc.Collection("workers").Document(clsMGT.workerId).UpdateAsync("last_login", DateTime.UtcNow);
            }
            catch (Exception e)
            {
                // Any failure in apiSetting, the env edit or the Firestore update is logged and
                // reported as false.
                log.Error("DoLogin", e);
                return false;
            }

            return true;
        }

        public override async Task DoLogout()
        {
        }

        public override void DoKeepAlive()
        {
        }

        public async Task<IEnumerable<FtxBalance>> apiBalance()
        {
            return await api.Balance();
        }

        public async Task<IEnumerable<FtxPosition>> apiAccountPosition()
        {
            return await api.AccountPosition();
        }

        /// <summary>
        /// Entry or close by market order. With zero exposure it only resets PropertyEntry and
        /// records trade documents. With exposure and no exposed strategies, it clamps quantity to
        /// the position and runs 正常平倉; in 彈性模式 it then starts a follow-up clsOrderControl if 正常平倉
        /// flagged an error or bFFClose is set. Every path returns "NA", and exceptions are only
        /// logged.
        /// </summary>
        public override async Task<string> DoMarketOrder(ClsOrder order)
        {
            // 策略進場，市價，追價檔數固定，無IOC
            string retVal = "NA";
            try
            {
                // For a strategy order with lots > 0 the size is multiplied: max 2 and lots 3 give
                // 6. Lots of 0 or less keep the max size.
                decimal orderSize = clsMGT.GetMaxPositionSize(order.symbol);
                if(order.isFromStrategy)
                {
                    log.Debug($"order is from strategy");
                    var lots = clsStrategies.GetLots(order.symbol, order.strategyId);
                    if (lots > 0)
                    {
                        orderSize = orderSize * lots;
                        log.Debug($"set order size by lots:{orderSize}");
                    }
                }
                using (var gts = new ClsGTS(3))
                {
                    order.strategyName = clsMGT.GetStrategyNameWithFtxNativeSymbol($"{order.symbol}.{order.strategyId}");
                    log.Debug($"test symbol is tradable {order.symbol}");
                    IEnumerable<FtxMarket> markets = await api.Markets();
                    // First throws when the symbol is absent from markets or futures; the catch at
                    // the end logs it.
                    var market = markets.First(n => n.name == order.symbol);
                    IEnumerable<FtxFuture> lstFuture = await api.Futures();
                    var future = lstFuture.First(n => n.name == order.symbol);
                    // A disabled market or an expired future only raises a warning and sets the
                    // order status text, and no order is sent.
                    if (market.enabled != true)
                    {
                        log.Error($"{order.symbol} is not enabled");
                        clsMGT.AddWarning($"{order.symbol} can not trade");
                        Edit(env => env.Order[order.symbol].Status = $"{order.symbol} can not trade");
                    }
                    else if (future.expired == true)
                    {
                        log.Error($"{order.symbol} maturity day is {future.expiry}");
                        clsMGT.AddWarning($"{order.symbol} has expired");
                        Edit(env => env.Order[order.symbol].Status = $"{order.symbol} has expired");
                    }
                    else
                    {
                        bool flag = false;
                        // Signed quantity: positive buys, negative sells.
                        decimal quantity = order.isLong ? orderSize : -orderSize;
                        decimal pos餘數 = 0;
                        string pos餘數FullSymbol = "";
                        decimal 成交量 = 0.0m;

                        // initialSize is the net size captured by apiSetting at login, or 0 when
                        // the symbol had no position then.
                        InitialPosition initialPosition = clsMGT.OriginalPosition.ContainsKey(order.symbol) ? clsMGT.OriginalPosition[order.symbol] : new InitialPosition { initialSize = 0.0m };
                        decimal initialSize = initialPosition.initialSize;
                        decimal pos = clsExecution.GetExposure(order.symbol);

                        log.Debug($"{order.symbol}\t{quantity}\t{initialSize}\t{pos}\t{clsMGT.HasOpenStrategyOfSymbol(order.symbol)}\t{mg.Strategies.Where(x => x.symbol == order.symbol).Count()}");

                        // With zero exposure, each open strategy on the symbol gets a trade
                        // document under strategies/<id>/trades keyed workerId.strategyId, so a
                        // later entry overwrites it. With no open strategy, a worker trade
                        // document keyed "FFFFFFFF.<abs quantity>.<timestamp>" records a manual
                        // entry.
                        if (pos == 0)  // 進場
                        {
                            log.Debug($"{order.symbol} 進場");
                            PropertyEntry.InitialPropertyEntry(order.symbol);
                            if (clsMGT.HasOpenStrategyOfSymbol(order.symbol))
                            {
                                var ssOfSym = clsMGT.GetExistStrategies(order.symbol);
                                log.Debug($"{order.symbol} 有 {ssOfSym.Count()} 個進場策略");
                                foreach (var s in ssOfSym)
                                {
                                    await clsMGT.doc.Collection("strategies").Document(s.strategyId).Collection("trades").Document(clsMGT.workerId +'.'+ s.strategyId).SetAsync(new
                                    {
                                        workerId = clsMGT.workerId,
                                        strategyId = s.strategyId,
                                        symbol = order.symbol,
                                        quantity = quantity,
                                        createdAt = DateTime.UtcNow
                                    });
                                    log.Debug($"storeTrades {order.symbol}\t{s.strategyId}");
                                }
                            }
                            else  // 無任何strategy，人工進場
                            {
                                await clsMGT.doc.Collection("workers").Document(clsMGT.workerId).Collection("trades").Document("FFFFFFFF" + '.' + Math.Abs(quantity).ToString() + '.' + DateTime.UtcNow.ToTimestampKey()).SetAsync(new
                                {
                                    workerId = clsMGT.workerId,
                                    strategyId = "",
                                    symbol = order.symbol,
                                    quantity = quantity,
                                    createdAt = DateTime.UtcNow,
                                    info = "ad hoc execution"
                                });
                                log.Debug($"{order.symbol} 無strategy，人工進場");
                            }
                        }
                        else  // 換倉或平倉
                        {
                            log.Debug($"{order.symbol} 換倉或平倉");
                            // The close path below runs only when no strategy holds exposure on
                            // the symbol.
                            var strategys = clsMGT.GetExposureStrategies(order.symbol, true);
                            log.Debug($"{strategys.Count()}");
                            if (strategys.Count() == 0) // 2022-06-15 Surviv20改為：會員必須在倉位非零時發新單，方向必須依循原倉位
                                                        // 及只在盤前有部位時將會員強平，剩餘部位暫不處理. 盤前某商品有部位但策略無交易日曆
                            {
                                log.Debug($"{order.symbol} 平倉");
                                // 平倉
                                if (pos > 0)
                                {
                                    // On a long position, a buy or a sell larger than the position
                                    // becomes a sell of the whole position, and initialSize is
                                    // zeroed so the loop closes everything: pos 5 with quantity -8
                                    // becomes -5. A sell within the position, such as -3, is kept.
                                    if (quantity > 0 || Math.Abs(quantity) > pos)
                                    {
                                        clsMGT.AddWarning($"{order.symbol} ,平倉單大於庫存 ! 以庫存為準");
                                        if (quantity > 0)
                                        {
                                            log.Error($"指定平倉，庫存為多，但平倉單為多");
                                        }
                                        quantity = -pos;  // 2022-07-18因改採指定平倉，故任何超額(=quantity-pos)均會在此被靜置
                                        initialSize = 0; // force to close all
                                    }
                                }
                                else
                                {
                                    // A short position mirrors this: pos -3 with quantity 4 or
                                    // with any sell becomes 3.
                                    if (quantity < 0 || Math.Abs(quantity) > Math.Abs(pos))
                                    {
                                        clsMGT.AddWarning($"{order.symbol} ,平倉單大於庫存 ! 以庫存為準");
                                        if (quantity < 0)
                                        {
                                            log.Error($"指定平倉，庫存為空，但平倉單為空");
                                        }
                                        quantity = -pos;
                                        initialSize = 0; // force to close all
                                    }
                                }

                                // The contract must exist in mg.dictOrderContract under
                                // contractName, or the indexer throws and the outer catch logs it.
                                var myContract = mg.dictOrderContract[order.contractName];
                                if (myContract.彈性模式)
                                {
                                    await 正常平倉();
                                    // 正常平倉 sets bErrorClose when an order fails, so this check
                                    // sees the current run's result. The entry is reset before the
                                    // retry.
                                    if(PropertyEntry.Get(order.symbol).bErrorClose)
                                    {
                                        PropertyEntry.InitialPropertyEntry(order.symbol);
                                        //用限價範圍內進場buzzer所收到的最後一筆ltn成交價
                                        clsOrderControl orderControl = new clsOrderControl(order.symbol, order.strategyId, order.orderUid, myContract.buffeRange, myContract.over);
                                        // A return of -1 re-initialises with
                                        // clsStrategies.DefaultOrderPrice instead of order.price.
                                        var retOC = orderControl.Initial((double)order.price, order.isLong);
                                        log.Debug($"{order.symbol}\t{order.price}\t{order.isLong}");
                                        if (retOC == -1)
                                        {
                                            log.Error($"use DefaultOrderPrice");
                                            orderControl.Initial((double)clsStrategies.DefaultOrderPrice(order.symbol));
                                        }
                                        orderControl.Execute();
                                    }
                                    else if(PropertyEntry.Get(order.symbol).bFFClose)
                                    {
                                        PropertyEntry.InitialPropertyEntry(order.symbol);
                                        log.Debug($"bFFClose");
                                        // True once at least one minute has passed since
                                        // mg.scheduler.
                                        bool bnot1stBB = (DateTime.UtcNow - mg.scheduler).TotalMinutes >= 1;
                                        bool b3sMkt = myContract.單階段平倉方式 == 3;
                                        // Runs only when minute < 1 in hour 22 during months 3 to
                                        // 10, or hour 23 during months 1, 2, 11 and 12. It also
                                        // needs bnot1stBB to be true and 單階段平倉方式 to differ from 3.
                                        if (((month > 2 && month < 11 && hour == 22 && minute < 1) ||
                                            (((month <= 2 || month >= 11) && hour == 23 && minute < 1))) &&
                                            bnot1stBB && !b3sMkt)
                                        {
                                            log.Debug($"bIISClose");
                                            clsOrderControl orderControl = new clsOrderControl(order.symbol, order.strategyId, order.orderUid);
                                            orderControl.InitialII((double)order.price);
                                            orderControl.Execute();
                                        }
                                    }
                                }
                                else
                                {
                                    log.Debug($"{order.symbol}\t{order.price}\t{order.isLong}");
                                    await 正常平倉();
                                }

                                // As a local function it shares quantity, pos, initialSize, 成交量
                                // and pos餘數 with the enclosing method, so their final values reach
                                // the total row appended afterwards.
                                async Task 正常平倉()
                                {
                                    clsOrderControl orderControl = new clsOrderControl(order.symbol, order.strategyId);
                                    bool is委託Error = false;
                                    List<Dictionary<string, dynamic>> lsDic委託 = new List<Dictionary<string, dynamic>>();
                                    // _quantity keeps the requested size so the end can tell
                                    // whether everything filled.
                                    decimal _quantity = quantity;
                                    using (var gts1 = new ClsGTS(2))
                                    {
                                        // First market order; the last argument is whether
                                        // quantity is positive.
                                        string ret = orderControl.DoMarketOrderFTX(pos, order.symbol, 0, 1, 0, order.strategyId, quantity>0);  // 送第1單
                                        switch (ret)
                                        {
                                            // Void leaves the local function at once, skipping
                                            // both the error flag and the Destroy or Cancel
                                            // cleanup at its end.
                                            case "Void":
                                                return;
                                            case "Success":
                                                lsDic委託.Add(new Dictionary<string, object>()
                                                {
                                                    { ret, orderControl[0] },
                                                    { "webSocketMarket",orderControl.webSocketMarket },
                                                    { "MarketPrice",orderControl.MarketPrice }
                                                });
                                                // With a nonzero position, the code yields until the
                                                // order has a creation time or an exception. On an
                                                // exception the order is cleared and the switch is
                                                // left, so no further orders go out.
                                                if (pos != 0)
                                                {
                                                    while (orderControl[0].Result.createdAt == DateTime.MinValue && orderControl[0].Exception == null) await Task.Yield();  // waiting for transmiting order
                                                    log.Debug($"orderControl[0].Exception {orderControl[0].Exception?.Message}");
                                                    log.Debug($"createdAt:{orderControl[0].Result.createdAt}\torderId:{orderControl[0]?.Result.id}\tquantity:{orderControl[0]?.Result.quantity}\t{orderControl[0]?.Result.filled}");
                                                    log.Debug($"Count:{lsDic委託.Count()}\torderId:{lsDic委託[0].First().Value.Result.id}\t{lsDic委託[0].First().Value.Result.filled}");
                                                    if (orderControl[0].Exception != null)
                                                    {
                                                        log.Error($"{orderControl[0].Exception?.Message}");
                                                        orderControl.ClearOrder(lsDic委託[0].First().Value.Result.id);
                                                        lsDic委託.Clear();
                                                        break;
                                                    }
                                                }
                                                int cnt = 0;
                                                // Waits for a fill in 20 ms steps. After 500 steps
                                                // (about 10 s) it only logs a warning and goes on
                                                // with whatever filled, possibly 0.
                                                while (orderControl[0]?.Result.filled == 0)
                                                {
                                                    await Task.Delay(20);
                                                    if (++cnt > 500)
                                                    {
                                                        log.Warn($"第1單無成交，測試第1單是否成交可能有缺陷！");
                                                        break;
                                                    }
                                                }
                                                // The first fill is counted, reconciled against
                                                // lsDic委託, and added to initialSize and pos, so the
                                                // loop compares updated figures.
                                                成交量 += orderControl[0].Result.filled;
                                                DecreaseQuantityOfDict(ref quantity, orderControl[0].Result.filled, ref lsDic委託);
                                                initialSize += orderControl[0].Result.filled;
                                                pos += orderControl[0].Result.filled;
                                                log.Debug($"{lsDic委託.Count},qt:{quantity},fl:{orderControl[0].Result.filled},pos:{pos}");
                                                while (quantity != 0)
                                                {
                                                    // When |pos| has reached |initialSize|, the rest
                                                    // goes out as a hedge order and pos餘數 records pos -
                                                    // initialSize. Otherwise a plain order for
                                                    // initialSize - pos is sent; pos 2 with initialSize
                                                    // 5 sends 3.
                                                    if (Abs(pos) >= Abs(initialSize))  // 所剩quantity需以對沖方式成交
                                                    {
                                                        ret = orderControl.DoMarketOrderHedge(pos, order.symbol, initialSize, 1, 0, order.strategyId, Abs(pos - initialSize) > 0);  // 送第2單
                                                        pos餘數 = pos - initialSize;  // 換倉現象： pos -> 0 -> -quantity
                                                    }
                                                    else
                                                    {
                                                        ret = orderControl.DoMarketOrderFTX(pos, order.symbol, initialSize - pos, 1, 0, order.strategyId);  // 送第3單
                                                    }
                                                    switch (ret)
                                                    {
                                                        case "Void":
                                                            return;
                                                        case "Success":
                                                            // Only in 換行模式 are follow-up orders added to lsDic委託
                                                            // for reconciliation.
                                                            if (myContract.換行模式)
                                                            {
                                                                lsDic委託.Add(new Dictionary<string, object>()
                                                            {
                                                                { ret, orderControl.Current },
                                                                { "webSocketMarket",orderControl.webSocketMarket },
                                                                { "MarketPrice",orderControl.MarketPrice }
                                                            });
                                                            }

                                                            while (orderControl.Current.Result.createdAt == DateTime.MinValue && orderControl.Current.Exception == null) await Task.Yield();  // waiting for transmiting order
                                                            log.Debug($"orderControl.Current.Exception {orderControl.Current.Exception?.Message}");
                                                            log.Debug($"createdAt:{orderControl.Current.Result.createdAt}\torderId:{orderControl.Current?.Result.id}\tquantity:{orderControl.Current?.Result.quantity}\t{orderControl.Current?.Result.filled}");

                                                            // An exception or a zero fill on the follow-up
                                                            // clears every listed order and the current one,
                                                            // then empties the list. It also sets is委託Error,
                                                            // which ends the loop below.
                                                            if (orderControl.Current.Exception != null)
                                                            {
                                                                log.Error($"{orderControl.Current.Exception?.Message}");
                                                                lsDic委託.ForEach(n => orderControl.ClearOrder(n.First().Value.Result.id));
                                                                orderControl.ClearOrder(orderControl.Current.Result.id);
                                                                lsDic委託.Clear();
                                                                is委託Error = true;
                                                                break;
                                                            }
                                                            if (orderControl.Current.Result.filled == 0)
                                                            {
                                                                log.Debug($"{orderControl.Current.Exception?.Message}");
                                                                lsDic委託.ForEach(n => orderControl.ClearOrder(n.First().Value.Result.id));
                                                                orderControl.ClearOrder(orderControl.Current.Result.id);
                                                                lsDic委託.Clear();
                                                                is委託Error = true;
                                                                break;
                                                            }
                                                            // In 換行模式 the fill is counted and reconciled like
                                                            // the first one; in every mode it is added to
                                                            // initialSize next.
                                                            if (myContract.換行模式)  // 減少lsDic委託內重複成交的委託量
                                                            {
                                                                成交量 += orderControl.Current.Result.filled;
                                                                DecreaseQuantityOfDict(ref quantity, orderControl.Current.Result.filled, ref lsDic委託);
                                                            }
                                                            initialSize += orderControl.Current.Result.filled;
                                                            // Without 換行模式 the fill is added to both quantity
                                                            // and pos. With it, the first branch below subtracts
                                                            // the fill from quantity and adds it to pos.
                                                            if (!myContract.換行模式)
                                                            {
                                                                quantity += orderControl.Current.Result.filled;
                                                                pos += orderControl.Current.Result.filled;
                                                            }
                                                            else
                                                            {
                                                                if (Abs(quantity + orderControl.Current.Result.filled) >= 0)
                                                                {
                                                                    quantity -= orderControl.Current.Result.filled;
                                                                    pos += orderControl.Current.Result.filled;
                                                                }
                                                                else
                                                                {
                                                                    quantity += orderControl.Current.Result.filled;
                                                                    pos -= orderControl.Current.Result.filled;
                                                                }
                                                            }
                                                            // When quantity reaches 0 with a leftover pos餘數,
                                                            // pos餘數FullSymbol becomes the symbol plus the
                                                            // Taipei-date MMdd and the leftover is logged as an
                                                            // error.
                                                            if (quantity == 0)
                                                            {
                                                                if (pos餘數 != 0)
                                                                {
                                                                    pos餘數FullSymbol = $"{order.symbol}-{DateTime.UtcNow.ConvertTimezone("Taipei Standard Time").ToString("MMdd")}";
                                                                    log.Error($"{order.symbol} 換倉，pos餘數為 {pos餘數}。因美股BITX與BITU的交易時間非24H，故無法在其交易時間以外進行trade execution，而之前是等開盤才有的情況");
                                                                }
                                                            }
                                                            else if (Abs(quantity) > Abs(pos餘數))
                                                            {
                                                                // While |quantity| still exceeds |pos餘數|, the fill
                                                                // is taken back out of initialSize and pos, and the
                                                                // loop repeats at once without the 20 ms pause.
                                                                gts1.SkipTasks = 3;
                                                                initialSize -= orderControl.Current.Result.filled;
                                                                pos -= orderControl.Current.Result.filled;
                                                                log.Debug($"abs(quantity):{Abs(quantity)},abs(pos餘數):{Abs(pos餘數)},pos餘數:{pos餘數},quantity:{quantity},pos:{pos}");
                                                                continue;
                                                            }
                                                            // This break only leaves the switch; the while loop
                                                            // then waits 20 ms and continues while quantity is
                                                            // nonzero.
                                                            break;
                                                        default:
                                                            log.Error($"{ret}");
                                                            lsDic委託.ForEach(n => orderControl.ClearOrder(n.First().Value.Result.id));
                                                            orderControl.ClearOrder(orderControl.Current.Result.id);
                                                            lsDic委託.Clear();
                                                            is委託Error = true;
                                                            break;
                                                    }
                                                    if (is委託Error)
                                                    {
                                                        break;
                                                    }

                                                    await Task.Delay(20);
                                                }
                                                break;
                                            default:
                                                break;
                                        }
                                        // CalculatePosition runs only when capacityIdx exceeds 30
                                        // and either pos餘數 is 0 or no leftover symbol was named.
                                        if (30 < capacityIdx && (pos餘數 == 0 || pos餘數FullSymbol == ""))  // 如有特別的pos餘數商品，則已執行DoCalculatePosition
                                        {
                                            gts1.SkipTasks = 2;
                                            clsExecution.CalculatePosition(order.symbol);
                                        }
                                    }
                                    // The 彈性模式 branch reads bErrorClose after this call to start
                                    // its retry.
                                    if (is委託Error)  // 因正常平倉出錯，嘗試「即市報價大於委託報價就全面成交，反之就取消部份成交」的下單方式
                                    {
                                        log.Debug($"報錯平倉，向連33要求下單");
                                        PropertyEntry.Get(order.symbol).bErrorClose = true;
                                    }
                                    // If the counted fills equal the requested size, the
                                    // order-control object is destroyed. Otherwise entries never
                                    // transmitted (createdAt still MinValue) are removed before
                                    // Cancel.
                                    if (_quantity == 成交量)
                                    {
                                        log.Debug($"銷毀委託控制物件 {_quantity} {order.symbol}");
                                        orderControl?.Destroy();  // 銷毀委託控制物件
                                    }
                                    else
                                    {
                                        log.Debug($"執行 Cancel 及 Flush 委託控制物件 {_quantity} {order.symbol}");
                                        orderControl?.RemoveAll(item => item.Result.createdAt == DateTime.MinValue);
                                        await orderControl?.Cancel();  // 執行 Cancel 及 Flush 委託控制物件
                                    }
                                }
                            }
                        }

                        if (!flag)
                        {
                            lock (clsMGT.lockLS校對紀錄)
                            {
                                // The total row carries quantity as it stands after any clamp and
                                // fills. It is added under clsMGT.lockLS校對紀錄, the lock taken by
                                // the other writers of mg.ls校對紀錄.
                                mg.ls校對紀錄.Add($"*Total\t{order.symbol}\t \t \t \t \t \t \t {quantity}\t \t \t \t \t \t ");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a missing symbol or contract, is logged, and the method
                // still returns "NA".
                log.Error("", ex);
            }
            return retVal;
        }

        /// <summary>
        /// Reconciles a fill against the orders in lsDic委託. An order whose filled equals the fill
        /// settles its Restful entry with the remaining quantity and ends the scan. Orders filled
        /// no more than the fill settle with their own signed fill, which is subtracted from
        /// quantity and from the fill. Each settled order is logged to mg.ls校對紀錄 and the daily CSV
        /// and widens PropertyEntry's entry-price high or low. Example: a single order filled 2
        /// with fill 2 matches exactly, quantity becomes 0 and the list is cleared.
        /// </summary>
        void DecreaseQuantityOfDict(ref decimal quantity, decimal filled, ref List<Dictionary<string, dynamic>> lsDic委託, bool is1st = false)
        {
            Dictionary<string, dynamic> removedDic委託 = null;
            log.Debug($"{lsDic委託.Count},q:{quantity},fill:{filled}");
            foreach (var dic in lsDic委託)
            {
                // Exact match means within 1e-9 of the fill.
                if (Abs(((RestfulOrder)dic.First().Value.Result).filled - filled) < 1e-9m)
                {
                    lock (mg.lockObj)
                    {
                        // The Restful entry is found by order id under mg.lockObj, and the
                        // remaining quantity is added to its positionSize.
                        Restful rest = (Restful)mg.dictRestful.FirstOrDefault(n => n.Value.id == ((RestfulOrder)dic.First().Value.Result).id).Value;
                        rest.positionSize += quantity;
                        rest.settled = true;
                        log.Debug($"{lsDic委託.Count} rest.positionSize:{rest.positionSize}");

                        // Rows are appended to c:\ftpdata\校對匯出\<Taipei date>-<workerId>.csv, one
                        // file per day and worker, with the order's Taipei creation-time key as
                        // the last column.
                        string strPath = $"{@"c:\ftpdata\校對匯出\"}{DateTime.Now.ConvertTimezone("Taipei Standard Time").ToString("yyyy-MM-dd")}" + "-" + clsMGT.workerId + ".csv";
                        using (var fs = new System.IO.FileStream(strPath, System.IO.FileMode.Append))
                        {
                            rest = (Restful)mg.dictRestful.FirstOrDefault(n => n.Value.id == ((RestfulOrder)dic.First().Value.Result).id).Value;
                            var timestampKey = ((RestfulOrder)dic.First().Value.Result).createdAt.ConvertTimezone("Taipei Standard Time").ToTimestampKey();
                            lock (clsMGT.lockLS校對紀錄)
                            {
                                mg.ls校對紀錄.Add($"{rest.strategyId}\t{rest.symbol}\t{rest.createdAt:yyyy-MM-dd HH:mm:ss.ffff}\t{(rest.isLong ? "B" : "S")}\t \t \t \t \t \t {rest.positionSize}\t{rest.entryPrice}");
                            }
                            log.Debug($"{fs.SafeFileHandle.ToString()}");
                            var writer = new System.IO.StreamWriter(fs, UnicodeEncoding.UTF8);
                            writer.WriteLine($"{rest.strategyId}\t{rest.symbol}\t{rest.createdAt:yyyy-MM-dd HH:mm:ss.ffff}\t{(rest.isLong ? "B" : "S")}\t \t \t \t \t \t {rest.positionSize}\t{rest.entryPrice}" + "\t" + timestampKey);
                            writer.Flush();
                            fs.Close();
                        }

                        PropertyEntry pe = PropertyEntry.Get(rest.symbol);
                        log.Debug($"{rest.symbol},entryPrice:{rest.entryPrice}");
                        // A resulting long position raises entryPriceHi to the larger entry price
                        // and a short one lowers entryPriceLo, with the after-K-bar copies
                        // following. A zero position changes neither.
                        if (rest.positionSize > 0)  // 多單進場
                        {
                            pe.entryPriceHi = pe.entryPriceHi.HasValue ? Max(pe.entryPriceHi.Value, rest.entryPrice) : rest.entryPrice;
                            pe.afterKBarEntryPriceHi = pe.entryPriceHi;
                        }
                        else if (rest.positionSize < 0)  // 空單進場
                        {
                            pe.entryPriceLo = pe.entryPriceLo.HasValue ? Min(pe.entryPriceLo.Value, rest.entryPrice) : rest.entryPrice;
                            pe.afterKBarEntryPriceLo = pe.entryPriceLo;
                        }
                    }
                    // Marks this order for removal, sets quantity to 0 and stops scanning.
                    removedDic委託 = dic;
                    quantity = 0;
                    break;
                }
                else if (Abs(((RestfulOrder)dic.First().Value.Result).filled) <= Abs(filled))
                {
                    // is1st is set here so that, after the scan, only the last marked order is
                    // removed instead of the whole list.
                    is1st = true;
                    lock (mg.lockObj)
                    {
                        Restful rest = (Restful)mg.dictRestful.FirstOrDefault(n => n.Value.id == ((RestfulOrder)dic.First().Value.Result).id).Value;
                        // positionSize moves by rest.filled: positive when the order's quantity is
                        // positive, negative otherwise.
                        rest.positionSize += (dic.First().Value.Result.quantity > 0) ? rest.filled : -rest.filled;
                        log.Debug($"{lsDic委託.Count} rest.positionSize:{rest.positionSize}");
                        removedDic委託 = dic;
                        string strPath = $"{@"c:\ftpdata\校對匯出\"}{DateTime.Now.ConvertTimezone("Taipei Standard Time").ToString("yyyy-MM-dd")}" + "-" + clsMGT.workerId + ".csv";
                        using (var fs = new System.IO.FileStream(strPath, System.IO.FileMode.Append))
                        {
                            rest = (Restful)mg.dictRestful.FirstOrDefault(n => n.Value.id == ((RestfulOrder)dic.First().Value.Result).id).Value;
                            rest.settled = true;
                            var timestampKey = ((RestfulOrder)dic.First().Value.Result).createdAt.ConvertTimezone("Taipei Standard Time").ToTimestampKey();
                            lock (clsMGT.lockLS校對紀錄)
                            {
                                mg.ls校對紀錄.Add($"{rest.strategyId}\t{rest.symbol}\t{rest.createdAt:yyyy-MM-dd HH:mm:ss.ffff}\t{(rest.isLong ? "B" : "S")}\t \t \t \t \t \t {rest.positionSize}\t{rest.entryPrice}");
                            }
                            log.Debug($"{fs.SafeFileHandle.ToString()}");
                            var writer = new System.IO.StreamWriter(fs, UnicodeEncoding.UTF8);
                            writer.WriteLine($"{rest.strategyId}\t{rest.symbol}\t{rest.createdAt:yyyy-MM-dd HH:mm:ss.ffff}\t{(rest.isLong ? "B" : "S")}\t \t \t \t \t \t {rest.positionSize}\t{rest.entryPrice}" + "\t" + timestampKey);
                            writer.Flush();
                            fs.Close();
                        }
                        PropertyEntry pe = PropertyEntry.Get(rest.symbol);
                        log.Debug($"{rest.symbol},entryPrice:{rest.entryPrice}");
                        if (rest.positionSize > 0)  // 多單進場
                        {
                            pe.entryPriceHi = pe.entryPriceHi.HasValue ? Max(pe.entryPriceHi.Value, rest.entryPrice) : rest.entryPrice;
                            pe.afterKBarEntryPriceHi = pe.entryPriceHi;
                        }
                        else if (rest.positionSize < 0)  // 空單進場
                        {
                            pe.entryPriceLo = pe.entryPriceLo.HasValue ? Min(pe.entryPriceLo.Value, rest.entryPrice) : rest.entryPrice;
                            pe.afterKBarEntryPriceLo = pe.entryPriceLo;
                        }
                    }
                    // quantity loses the order's signed fill and the fill loses the order's fill,
                    // so a fill of 5 against an order filled 3 leaves 2 to match. At 0 the scan
                    // stops, and a sign mismatch flips the remainder.
                    quantity -= (dic.First().Value.Result.quantity > 0) ? dic.First().Value.Result.filled : -dic.First().Value.Result.filled;
                    log.Debug($"{lsDic委託.Count},q:{quantity},fill:{filled},filled:{dic.First().Value.Result.filled}");
                    filled -= dic.First().Value.Result.filled;
                    if (filled == 0)
                    {
                        break;
                    }
                    else if (Sign(filled) != Sign(((RestfulOrder)dic.First().Value.Result).filled))
                    {
                        filled *= -1;
                        log.Debug($"{lsDic委託.Count},q:{quantity},fill:{filled},filled:{dic.First().Value.Result.filled}");
                    }
                }
            }
            // After a partial match only the last marked order is removed. After an exact match
            // alone the whole list is cleared.
            if (removedDic委託 != null)
            {
                if (is1st)
                {
                    lock (mg.lockObj)
                    {
                        lsDic委託.Remove(removedDic委託);
                    }
                }
                else
                {
                    lsDic委託.Clear();
                }
            }
        }

        /// <summary>
        /// Exit by limit order. It sizes the order like DoMarketOrder but applies lots without
        /// checking isFromStrategy, records trades, then sends one limit order at order.price. It
        /// returns "ExceptionOccur" when open strategies exist but exposure is zero, and "NA"
        /// otherwise.
        /// </summary>
        public override async Task<string> DoLimitOrder(ClsOrder order)
        {
            // 策略出場，價格由外部給定，固定位置不追價，使用即時GTC，可視需求設計追蹤停損或停利；有固定範圍換限價
            string retVal = "NA";
            try
            {
				log.Debug($"order is from strategy");
				var lots = clsStrategies.GetLots(order.symbol, order.strategyId);
				decimal orderSize = clsMGT.GetMaxPositionSize(order.symbol);
				if (lots > 0)
				{
					orderSize = orderSize * lots;
					log.Debug($"set order size by lots:{orderSize}");
				}
				order.strategyName = clsMGT.GetStrategyNameWithFtxNativeSymbol($"{order.symbol}.{order.strategyId}");
                log.Debug($"test symbol is tradable {order.symbol}");
                IEnumerable<FtxMarket> markets = await api.Markets();
                var market = markets.First(n => n.name == order.symbol);
                // A disabled market only warns and sets the status text, and no order is sent.
                if (market.enabled != true)
                {
                    log.Error($"{order.symbol} is not enabled");
                    clsMGT.AddWarning($"{order.symbol} can not trade");
                    Edit(env => env.Order[order.symbol].Status = $"{order.symbol} can not trade");
                }
                else
                {
                    decimal quantity = order.isLong ? orderSize : -orderSize;
                    InitialPosition initialPosition = clsMGT.OriginalPosition.ContainsKey(order.symbol) ? clsMGT.OriginalPosition[order.symbol] : new InitialPosition { initialSize = 0.0m };
                    decimal initialSize = initialPosition.initialSize;
                    decimal pos = clsExecution.GetExposure(order.symbol);

                    log.Debug($"{order.symbol}\t{quantity}\t{initialSize}\t{pos}\t{clsMGT.HasOpenStrategyOfSymbol(order.symbol)}\t{mg.Strategies.Where(x => x.symbol == order.symbol).Count()}");

                    // With open strategies the exposure must be nonzero. Each strategy holding
                    // exposure gets its trade document overwritten with the signed quantity.
                    if (clsMGT.HasOpenStrategyOfSymbol(order.symbol))
                    {
                        if (pos == 0)
                        {
                            log.Error("--------------------------- position is zero, check the GuiRptExec function !!!", new ArgumentException(order.symbol));
                            return "ExceptionOccur";
                        }
                        var ssOfSym = clsMGT.GetExposureStrategies(order.symbol, true);
                        foreach (var s in ssOfSym)
                        {
                            await clsMGT.doc.Collection("strategies").Document(s.strategyId).Collection("trades").Document(clsMGT.workerId + '.' + s.strategyId).SetAsync(new
                            {
                                workerId = clsMGT.workerId,
                                strategyId = s.strategyId,
                                symbol = order.symbol,
                                quantity = quantity,
                                createdAt = DateTime.UtcNow
                            });
                            log.Debug($"storeTrades {order.symbol}\t{s.strategyId}");
                        }
                    }
                    else  // 無任何strategy，人工平倉
                    {
                        log.Debug($"set quantity = -pos !!!");
                        // Without strategies the exit offsets the whole position: pos 4 gives
                        // quantity -4, recorded in a manual trade document.
                        quantity = -pos;  // exit can only be oppsite position 
                        await clsMGT.doc.Collection("workers").Document(clsMGT.workerId).Collection("trades").Document("FFFFFFFF" + '.' + Math.Abs(quantity).ToString() + '.' + DateTime.UtcNow.ToTimestampKey()).SetAsync(new
                        {
                            workerId = clsMGT.workerId,
                            strategyId = "",
                            symbol = order.symbol,
                            quantity = quantity,
                            createdAt = DateTime.UtcNow,
                            info = "ad hoc execution"
                        });
                        log.Debug($"{order.symbol} 無strategy，人工平倉");
                    }

                    using (var gts = new ClsGTS(1))
                    {
                        bool is委託Error = false;
                        // Yields once so the rest, including the synchronous local function,
                        // continues asynchronously.
                        await Task.Yield();
                        正常平倉();

                        void 正常平倉()
                        {
                            gts.CheckOut();
                            clsOrderControl orderControl = new clsOrderControl(order.symbol, order.strategyId);
                            // A single limit order at order.price. Errors are logged and set
                            // is委託Error, and no retry follows.
                            string ret = orderControl.DoLimitOrderFTX(pos, order.price, order.symbol, 0, 1, 0, order.strategyId);
                            switch (ret)
                            {
                                case "Void":
                                    return;
                                case "Success":
                                    if (orderControl[0].Exception != null)
                                    {
                                        log.Error($"正常平倉 {orderControl[0].Exception?.Message}");
                                        is委託Error = true;
                                        break;
                                    }
                                    break;
                                default:
                                    log.Error($"{ret}");
                                    is委託Error = true;
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("", ex);
            }
            return retVal;
        }

        /// <summary>
        /// Cancels one order by id, or all orders when orderId is "all" (passed to CancelOrder as
        /// null). Only a result whose text is "default" is followed up. goWs then collects order
        /// events for the strategy's product code, and orderControl_WebsocketResponse records the
        /// closed orders under 校對紀錄.
        /// </summary>
        public override async Task DoCancelOrder(string symbol, string orderId)
        {
            IFtxResult result;
            switch (orderId) {
                case "all":
                    result = await api.CancelOrder(null);
                    if (result?.result == "default")
                    {
                        result.newWs = await goWs(clsMGT.GetStrategyProductCode(symbol), result.client);
                        log.Debug($"{result?.result == "default"}");
                        await orderControl_WebsocketResponse(symbol, result);
                    }
                    break;
                default:
                    result = await api.CancelOrder(orderId);
                    if (result?.result == "default")
                    {
                        result.newWs = await goWs(clsMGT.GetStrategyProductCode(symbol), result.client);
                        log.Debug($"{result?.result == "default"}");
                        await orderControl_WebsocketResponse(symbol, result);
                    }
                    break;
            }
        }
    }
}
