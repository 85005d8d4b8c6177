/*
 * Turns "move the position from pos to target" requests into exchange orders. Each order is a
 * clsOrderTask in this list whose Restful result is also registered in mg.dictRestful. Send
 * records the order and returns immediately; the exchange call runs in the background and fills in
 * id, signed fill and price when it replies. Cancel waits for all replies, cancels orders not
 * fully filled, then Destroy removes every task from both the list and mg.dictRestful. Execute
 * closes the whole position with a limit order offset by buffeRange from the price set by Initial.
 * PropertyEntry keeps per-symbol flags, and ClsGTS logs a step count when disposed.
 */
using FtxApi;
using static System.Math;

namespace calbeTia
{
    public class RestfulOrder
    {
        public long id;
        public DateTime createdAt = DateTime.MinValue;  // 交易所回覆前為 MinValue
        public decimal quantity;
        public decimal filled;  // 帶方向：買為正，賣為負
    }

    /// <summary>
    /// Result of every clsOrderTask, adding the strategy context and fill price to the exchange
    /// fields.
    /// </summary>
    public class Restful : RestfulOrder
    {
        public string strategyId, symbol;
        public bool isLong, settled;
        public decimal entryPrice, positionSize;
    }

    /// <summary>
    /// 一筆委託：交易所回覆後填入 Result，被拒絕時設 Exception
    /// </summary>
    public class clsOrderTask
    {
        /// <summary>
        /// Always a Restful instance; Send relies on this when it casts Result.
        /// </summary>
        public RestfulOrder Result { get; } = new Restful();
        public Exception Exception { get; set; }
        /// <summary>
        /// Never faults: Send catches exchange errors inside it and stores them in Exception.
        /// </summary>
        public Task Reply { get; set; }  // 交易所回覆 (送出委託的背景工作)
    }

    /// <summary>
    /// 委託控制：送出讓部位由 pos 到目標部位的委託，每筆委託登記於 mg.dictRestful
    /// </summary>
    public class clsOrderControl : List<clsOrderTask>
    {
        readonly string symbol, strategyId;
        readonly decimal buffeRange;
        decimal price;

        public clsOrderControl(string symbol, string strategyId, string orderUid = null, decimal buffeRange = 0, decimal over = 0)
        {
            (this.symbol, this.strategyId, this.buffeRange) = (symbol, strategyId, buffeRange);
        }

        public string webSocketMarket => symbol;
        public decimal MarketPrice { get; private set; }
        /// <summary>
        /// The last order added, or null when none remain.
        /// </summary>
        public clsOrderTask Current => this.LastOrDefault();

        /// <summary>
        /// The market variants pass no limit price, so Send places a market order. When isLong is
        /// null, the direction follows the sign of target - pos.
        /// </summary>
        public string DoMarketOrderFTX(decimal pos, string symbol, decimal target, int ticks, int ioc, string strategyId, bool? isLong = null) => Send(pos, symbol, target, strategyId, isLong, null);

        public string DoMarketOrderHedge(decimal pos, string symbol, decimal target, int ticks, int ioc, string strategyId, bool isLong) => Send(pos, symbol, target, strategyId, isLong, null);

        public string DoLimitOrderFTX(decimal pos, decimal price, string symbol, decimal target, int ticks, int ioc, string strategyId) => Send(pos, symbol, target, strategyId, null, price);

        /// <summary>
        /// size = target - pos; e.g. pos 2, target -1 gives size -3, a sell of 3. Returns "Void"
        /// with nothing recorded when size is 0. Otherwise returns "Success" as soon as the order
        /// is queued, before the exchange answers, so failures only show in the task's Exception.
        /// </summary>
        string Send(decimal pos, string symbol, decimal target, string strategyId, bool? isLong, decimal? limitPrice)
        {
            decimal size = target - pos;
            if (size == 0) return "Void";
            var task = new clsOrderTask();
            var rest = (Restful)task.Result;
            (rest.symbol, rest.strategyId, rest.isLong, rest.quantity) = (symbol, strategyId, isLong ?? size > 0, size);
            // MarketPrice records the last quote at send time (0 if none), not the fill price.
            MarketPrice = clsStrategies.DefaultOrderPrice(symbol);
            Add(task);
            // Registered under a new random key, so Drop can only find it by comparing the object
            // reference.
            lock (mg.lockObj) mg.dictRestful[Guid.NewGuid().ToString()] = rest;
            task.Reply = Task.Run(async () =>
            {
                try
                {
                    var side = size > 0 ? OrderSide.Buy : OrderSide.Sell;
                    var o = limitPrice.HasValue ? await ClsBrokerFtx.api.Limit_orderAsync(symbol, side, Abs(size), limitPrice.Value)
                                                : await ClsBrokerFtx.api.Market_orderAsync(symbol, side, Abs(size));
                    (rest.id, rest.filled, rest.entryPrice) = (o.id, Sign(size) * o.filledSize, o.avgFillPrice);
                    rest.createdAt = o.createdAt;
                    log.Debug($"委託 {o.id} {symbol} {size} {o.status} filled:{rest.filled}");
                }
                catch (Exception ex)
                {
                    log.Error($"委託失敗 {symbol} {size}", ex);
                    task.Exception = ex;
                }
            });
            return "Success";
        }

        /// <summary>
        /// Removes the given tasks' results from mg.dictRestful by reference, then removes the
        /// tasks from this list.
        /// </summary>
        void Drop(List<clsOrderTask> tasks)
        {
            lock (mg.lockObj)
            {
                foreach (var n in mg.dictRestful.Where(n => tasks.Any(t => t.Result == n.Value)).ToList()) mg.dictRestful.Remove(n.Key);
            }
            RemoveAll(tasks.Contains);
        }

        /// <summary>
        /// id stays 0 until the exchange replies, so ClearOrder(0) drops every unanswered or failed
        /// order.
        /// </summary>
        public void ClearOrder(long id) => Drop(FindAll(t => t.Result.id == id));

        public void Destroy() => Drop(this.ToList());

        /// <summary>
        /// Because Reply never faults, WhenAll completes once every order has an answer. Orders
        /// that failed keep id 0 and are not cancelled. If a cancel throws, the loop stops and
        /// Destroy is not reached.
        /// </summary>
        public async Task Cancel()
        {
            await Task.WhenAll(this.Select(t => t.Reply));  // 等回覆, 取得單號
            foreach (var t in this.Where(t => t.Result.id != 0 && t.Result.filled != t.Result.quantity).ToList())
            {
                await ClsBrokerFtx.api.CancelOrder(t.Result.id.ToString());
            }
            Destroy();
        }

        /// <summary>
        /// Returns -1 and keeps the previous price when price &lt;= 0; otherwise stores it as a
        /// decimal and returns 0.
        /// </summary>
        public int Initial(double price, bool isLong = false)
        {
            if (price <= 0) return -1;
            this.price = (decimal)price;
            return 0;
        }

        public void InitialII(double price) => Initial(price);

        // 以限價(價格加減 buffeRange)將部位平倉
        public void Execute()
        {
            // price stays 0 until Initial succeeds, so Execute before Initial only logs.
            if (price <= 0)
            {
                log.Error($"{symbol} 無委託價");
                return;
            }
            var pos = clsExecution.GetExposure(symbol);
            // A long position sells at price - buffeRange, a short one buys at price + buffeRange.
            // For example, price 100, buffeRange 2, position 3 gives a sell of 3 at 98. A flat
            // position makes Send return "Void".
            DoLimitOrderFTX(pos, pos > 0 ? price - buffeRange : price + buffeRange, symbol, 0, 1, 0, strategyId);
        }
    }

    public class PropertyEntry
    {
        static readonly Dictionary<string, PropertyEntry> entries = new();
        public bool bErrorClose, bFFClose;
        public decimal? entryPriceHi, entryPriceLo, afterKBarEntryPriceHi, afterKBarEntryPriceLo;

        public static PropertyEntry Get(string symbol)
        {
            // Creates the symbol's entry on first access. The lock keeps concurrent callers on one
            // instance.
            lock (entries) return entries.TryGetValue(symbol, out var pe) ? pe : entries[symbol] = new PropertyEntry();
        }

        /// <summary>
        /// Replaces the entry with a fresh one, clearing all flags and prices. Holders of the old
        /// instance keep their old values.
        /// </summary>
        public static void InitialPropertyEntry(string symbol)
        {
            lock (entries) entries[symbol] = new PropertyEntry();
        }
    }

    public class InitialPosition
    {
        public decimal initialSize;
    }

    /// <summary>
    /// 委託步驟的計數範圍
    /// </summary>
    public class ClsGTS : IDisposable
    {
        /// <summary>
        /// Planned step count, shown as the denominator in the Dispose log.
        /// </summary>
        readonly int tasks;
        int done;
        public int SkipTasks { get; set; }

        public ClsGTS(int tasks) => this.tasks = tasks;

        public void CheckOut() => ++done;

        /// <summary>
        /// Logs completed steps, skipped steps and the planned total, e.g. "GTS 3+1/5".
        /// </summary>
        public void Dispose() => log.Debug($"GTS {done}+{SkipTasks}/{tasks}");
    }
}
