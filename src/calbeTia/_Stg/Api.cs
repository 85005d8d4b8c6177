/*
 * Sends the running strategy's orders through the one shared client FtxProcess.Ftx, which
 * SetUserAPI creates, so that must run first. LimitOrder registers a completion source in
 * wsOrderRunId under the new order id and records the order on the current strategy item.
 * OnOrderChanged passes every order update from the client to Global.workStrategy.
 * FTX_GetLimitPrice combines a market snapshot with a rolling window of the last seven prices it
 * was given.
 */
using FtxApi;
using static calbeTia.FtxProcess;
using static calbeTia.Utility;

namespace calbeTia
{
    /// <summary>
    /// 下單介面: FTX/OKX/Binance 都經由 FtxProcess.Ftx (唯一的交易所客戶端)
    /// </summary>
    public static class Api
    {
        public class LimitPrice
        {
            public decimal lastPrice, buy, sell, trust, K7, K8;
            public bool Haform;
            public string stg;
        }

        //最近的K棒 (每筆報價一根)
        public static readonly List<decimal> KBars = new();

        //OKX: 只有訊息, 單由 DoTrade (DoTradeOkx) 送出
        public static Task okxOrder(string msg)
        {
            log.Debug($"OKX下單: {msg}");
            return Task.CompletedTask;
        }

        //數量正為買, 負為賣; 掛單記入策略項目並等待 websocket 回報
        public static async Task LimitOrder(string msg, string symbol, decimal qty, decimal price)
        {
            log.Debug($"限價單: {msg} {symbol} {qty}@{price}");
            var r = await Ftx.Limit_orderAsync(symbol, qty > 0 ? OrderSide.Buy : OrderSide.Sell, Math.Abs(qty), price);
            // RunContinuationsAsynchronously makes whoever completes this source not run the
            // awaiting code inline on its own thread.
            wsOrderRunId[r.id.ToString()] = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The order is not recorded when no strategy is running or the strategy has no items.
            stgItem("LimitOrder")?.orders.Add(new ClsOrder { coin = symbol, qty = Math.Abs(qty), price = price, orderId = r.id.ToString() });
        }

        public static async Task 市價單(string msg, string symbol, decimal qty)
        {
            log.Debug($"市價單: {msg} {symbol} {qty}");
            await Ftx.Market_orderAsync(symbol, qty > 0 ? OrderSide.Buy : OrderSide.Sell, Math.Abs(qty));
        }

        /// <summary>
        /// Passes 商品 as the log message, 貨幣 as the market and the signed 部位 as the quantity.
        /// </summary>
        public static Task marketOrder(ClsTradeRecord tr) => 市價單(tr.商品, tr.貨幣, tr.部位);

        public static Task CancelOrder(string coin, long orderId) => Ftx.CancelOrder(orderId.ToString());

        //lastPrice, 買/賣=bid/ask, 真=mark; K7/K8 = 最近K棒的最低/最高, Haform = 最後一根收紅
        public static async Task<LimitPrice> FTX_GetLimitPrice(string symbol, decimal price)
        {
            var m = (await Ftx.Markets()).FirstOrDefault(n => n.name == symbol);
            // The bars are copied before the new price is added, so K7, K8 and Haform describe
            // earlier prices only.
            var bars = KBars.ToList();

            KBars.Add(price);
            // Keeps at most seven prices; the eighth add drops the oldest.
            if (KBars.Count > 7) KBars.RemoveAt(0);

            // The first call after KBars is cleared returns null, but its price is still stored.
            if (m == null || bars.Count == 0) return null;
            // Haform is true when the newest earlier price is above the one before it; it needs at
            // least two earlier prices.
            return new LimitPrice { lastPrice = m.last, buy = m.bid, sell = m.ask, trust = m.markPrice, K7 = bars.Min(), K8 = bars.Max(), Haform = bars.Count > 1 && bars[^1] > bars[^2], stg = X.CurrentStg.StrategyName };
        }
    }

    /// <summary>
    /// 交易所客戶端與其 websocket 訂單回報
    /// </summary>
    public static class FtxProcess
    {
        public static ftx_RestApp Ftx;
        public static readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource> wsOrderRunId = new();

        public static void OnOrderChanged(FtxOrder o)
        {
            Global.workStrategy?.ApplyOrderUpdate(o.id, o.status, o.avgFillPrice, o.filledSize);
        }
    }
}
