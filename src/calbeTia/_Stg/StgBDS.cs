/*
 * Runs a breakout strategy on top of StgBase. StgItemBDS works out entry targets, a stop-loss
 * price and trailing distances from its prices and from the strategy's ratio strings. On each
 * quote that passes the throttle, StgBDS.ExecQuote visits every item in turn. It first closes
 * leftover positions on flat items and fills in exit prices, taken from 基準價 or from
 * FTX_GetLimitPrice levels. It then checks the hard stop, 檢查停損 and the exit prices, and only after
 * those looks for new entries or the reversal paths. ApplyOrderUpdate matches exchange order
 * updates against the total live quantity and re-sends any unfilled remainder.
 */
using Google.Cloud.Firestore;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using static calbeTia.Api;
using static calbeTia.Utility;

namespace calbeTia
{
    public class StgItemBDS : StgItemBase
    {
        /// <summary>
        /// Casts X.CurrentStg, so every ratio-based property below reads the current strategy's
        /// settings; the cast throws InvalidCastException if the current strategy is not a StgBDS.
        /// </summary>
        [Browsable(false)]
        [JsonIgnore()]
        public StgBDS stg => (StgBDS)X.CurrentStg;

        /// <summary>
        /// Base for the non-OKX exit prices in ExecQuote: 多出場價 = 基準價 + 每次價差 and 空出場價 = 基準價 - 每次價差,
        /// e.g. 20000 and 100 give 20100 and 19900.
        /// </summary>
        public decimal 基準價 { get; set; }

        /// <summary>
        /// Parsed again on every read; a string that is not an invariant-culture decimal throws
        /// FormatException. Example: 進場價位 20000 and 多進場 "0.0001" give 20000 * 1.0001 = 20002. A
        /// negative 進場價位 is clamped to 0, which makes the target 0.
        /// </summary>
        public decimal 目標多 => Math.Max(進場價位, 0) * (1 + decimal.Parse(stg.多進場, CultureInfo.InvariantCulture));
        /// <summary>
        /// Mirror of 目標多 below the entry price: 20000 * (1 - 0.0001) = 19998, so a quote of 19998
        /// or lower counts as a break down.
        /// </summary>
        public decimal 目標空 => Math.Max(進場價位, 0) * (1 - decimal.Parse(stg.空進場, CultureInfo.InvariantCulture));
        /// <summary>
        /// Compared against the strategy's 最多停損次數 to decide whether another entry is blocked after
        /// a stop.
        /// </summary>
        public int 停損次數 { get; set; } = 0;
        /// <summary>
        /// Long items take a loss ratio below 最近進場價 and every other 方向, including 0, takes it
        /// above: with 20000 and "0.003" this gives 19940 for a long and 20060 otherwise.
        /// </summary>
        public decimal 停損價 => 最近進場價 * (1M + (方向 == (int)enum方向.多 ? -decimal.Parse(stg.停損比, CultureInfo.InvariantCulture) : decimal.Parse(stg.停損比, CultureInfo.InvariantCulture)));
        /// <summary>
        /// Rewritten on every quote from 比較極值, and reset to 0 when an item leaves the stop-loss or
        /// in-and-out states.
        /// </summary>
        public decimal 極值 { get; set; } = 0;
        /// <summary>
        /// Scales 每次價差, not the price, and is negative for longs: 每次價差 100 with "0.5" gives -50 for
        /// a long and 50 otherwise.
        /// </summary>
        public decimal 啟動移停價 => 每次價差 * decimal.Parse(stg.啟動移停比, CultureInfo.InvariantCulture) * (方向 == (int)enum方向.多 ? -1 : 1);
        /// <summary>
        /// Has the opposite sign to 啟動移停價: 100 * 0.2 gives 20 for a long and -20 otherwise.
        /// </summary>
        public decimal 移停拉回價 => 每次價差 * decimal.Parse(stg.移停拉回比, CultureInfo.InvariantCulture) * (方向 == (int)enum方向.多 ? 1 : -1);
        /// <summary>
        /// Also a multiple of 每次價差; with the default "0" it is always 0.
        /// </summary>
        public decimal 直接停利價 => 每次價差 * decimal.Parse(stg.直接停利比, CultureInfo.InvariantCulture) * (方向 == (int)enum方向.多 ? -1 : 1);
    }

    public partial class StgBDS : StgBase
    {
        /// <summary>
        /// The initializer values here are always overwritten by the constructor's DJConfig/BDLine
        /// reads.
        /// </summary>
        public enum日周期 BD線畫線日 { get; set; } = enum日周期.每n分;
        public int BD線每n分 { get; set; } = 60;

        public int BD線開盤時間 { get; set; } = 1230;
        public decimal BD線濾網點 { get; set; } = 0.00001M;
        /// <summary>
        /// Ratio strings are parsed with the invariant culture where they are used, so they must
        /// use '.' as the decimal separator.
        /// </summary>
        public string 多進場 { get; set; } = "0.0001";
        public string 空進場 { get; set; } = "0.0001";

        /// <summary>
        /// When an item is in 停損 and its 停損次數 has reached this count, a new entry signal only moves
        /// the item to 停損中 (non-OKX only).
        /// </summary>
        public int 最多停損次數 { get; set; } = 1;
        /// <summary>
        /// Position cap: non-OKX entry signals switch the item to 進出場 instead of setting a
        /// direction once the larger of |交易中部位| and |掛單中部位| reaches this value. It is also the
        /// distance used to leave 進出場.
        /// </summary>
        public int 全部進場口數 { get; set; } = 2;

        /// <summary>
        /// Fraction of 最近進場價 used by StgItemBDS.停損價.
        /// </summary>
        public string 停損比 { get; set; } = "0.003";

        /// <summary>
        /// These three strings are multiplied by the item's 每次價差 in StgItemBDS, not by the market
        /// price.
        /// </summary>
        public string 啟動移停比 { get; set; } = "0.5";                //百分比
        public string 移停拉回比 { get; set; } = "0.2";                //百分比
        public string 直接停利比 { get; set; } = "0";                  //價格百分比
        /// <summary>
        /// Read by the base through IsLimitEnabled.
        /// </summary>
        public bool 限價停利單 { get; set; }                           //選項(以次計算為準)

        /// <summary>
        /// Runs the base constructor first, then replaces the four BD-line settings with values
        /// read from configuration.
        /// </summary>
        public StgBDS() : base()
        {
            BD線開盤時間 = X.GetVRDef<int>("DJConfig", "BDLine", "BD線開盤時間");
            BD線每n分 = X.GetVRDef<int>("DJConfig", "BDLine", "BD線每n分");
            BD線畫線日 = X.GetVRDef<enum日周期>("DJConfig", "BDLine", "BD線畫線日");
            BD線濾網點 = X.GetVRDef<decimal>("DJConfig", "BDLine", "BD線濾網點");
        }

        public override void Start()
        {
            // base.Start sets up the quote throttle, so it has to run before any quote is handled.
            base.Start();

            // Seeds one item at the time and price of the last recorded trade; without trade
            // history the list stays as loaded.
            if (listTrade.Count != 0) listStgItem.Add(CreateStgItem(listTrade.Last().時戳, listTrade.Last().成交價));
        }

        public override async Task ExecQuote(QuoteEntry qe)
        {
            // Walks the items from last to first, by index.
            for (int pos = listStgItem.Count - 1; pos >= 0; pos--)
            {
                StgItemBDS sti = (StgItemBDS)listStgItem[pos];

                // A flat item is cleared of its pending-order flag and squared. DoSquare only
                // trades when 交易中部位 is not 0, so this just closes a leftover position.
                if (sti.狀態 == (int)enum狀態.空手)
                {
                    sti.新單已掛 = false;
                    await DoSquare(sti, qe, "移除等待中的單");
                }

                // Exit prices are only worked out while both are null; a filled exit clears both,
                // so they are recomputed on the next quote.
                if (sti.多出場價 is null && sti.空出場價 is null)
                {
                    if (X.Exchange != enumExchange.OKX)
                    {
                        // Both exits can be set at once, e.g. when 狀態 is 作多 while 方向 is 空.
                        if (sti.狀態 == (int)enum狀態.作多 || sti.方向 == (int)enum方向.多) sti.多出場價 = sti.基準價 + sti.每次價差;
                        if (sti.狀態 == (int)enum狀態.作空 || sti.方向 == (int)enum方向.空) sti.空出場價 = sti.基準價 - sti.每次價差;
                    }
                    
                    // A null result skips both K7/K8 blocks and leaves whatever exit prices the
                    // step above set.
                    var p = await FTX_GetLimitPrice(qe.symbol, qe.price);   //20230213 多空價格

                    if (p != null && sti.狀態 == (int)enum狀態.作多)
                    {
                        if (X.MarketSymbol == "BTC-PERP")
                        {
                            Console.WriteLine($"stg:{p.stg}  lp:{p.lastPrice}   k7:{p.K7}  s:{p.sell}  真:{p.trust}   出場:{sti.多出場價} {p.Haform}");

                            // The last price is at or below K7. With Haform the item keeps its
                            // exit, or uses K7 + 每次價差 if none is set yet, as happens on OKX where
                            // the 基準價 step is skipped. Without Haform the position is squared at
                            // once.
                            if (p.lastPrice <= p.K7)
                            {
                                if (p.Haform)
                                {
                                    if (sti.多出場價 is null) sti.多出場價 = p.K7 + sti.每次價差;
                                }
                                else
                                {
                                    await DoSquare(sti, qe, $"直接停損...{sti.狀態}");
                                }
                            }
                            else if (p.lastPrice >= p.K7 && p.sell <= p.K7)
                            {
                                // Example: K7 20000 and 每次價差 100 put the exit at 20100 with Haform
                                // and at 20000 without it.
                                sti.多出場價 = p.Haform ? p.K7 + sti.每次價差 : p.K7;
                            }
                            else if (p.trust >= p.K7 && sti.多出場價 > p.K7)
                            {
                                // Lowers an exit above K7 down to K7. A null exit compares as
                                // false here and is left unchanged.
                                sti.多出場價 = p.K7;
                            }

                            // DoSquare may have closed the position, and DoTrade then sets 狀態 to
                            // 空手, so the pending flag is cleared to allow a new entry.
                            if (sti.狀態 == (int)enum狀態.空手)
                            {
                                sti.新單已掛 = false;
                            }
                        }
                        else sti.多出場價 = p.K7 + sti.每次價差;
                    }

                    // Mirror of the long block using K8, p.buy and exits below K8.
                    if (p != null && sti.狀態 == (int)enum狀態.作空)
                    {
                        if (X.MarketSymbol == "BTC-PERP")
                        {
                            Console.WriteLine($"stg:{p.stg}  lp:{p.lastPrice}   k8:{p.K8}  s:{p.sell}  真:{p.trust}   出場:{sti.空出場價} {p.Haform}");

                            if (p.lastPrice >= p.K8)
                            {
                                if (p.Haform)
                                {
                                    if (sti.空出場價 is null) sti.空出場價 = p.K8 - sti.每次價差;
                                }
                                else
                                {
                                    await DoSquare(sti, qe, $"直接停損...{sti.狀態}");
                                }
                            }
                            else if (p.lastPrice <= p.K8 && p.buy >= p.K8)
                            {
                                sti.空出場價 = p.Haform ? p.K8 - sti.每次價差 : p.K8;
                            }
                            else if (p.trust <= p.K8 && sti.空出場價 < p.K8)
                            {
                                sti.空出場價 = p.K8;
                            }

                            if (sti.狀態 == (int)enum狀態.空手)
                            {
                                sti.新單已掛 = false;
                            }
                        }
                        else sti.空出場價 = p.K8 - sti.每次價差;
                    }
                }

                // Updated before the 停止 check, so stopped items still track their extreme.
                sti.極值 = 比較極值(sti, qe.price);

                if (sti.狀態 == (int)enum狀態.停止) continue;

                // Hard stop for non-OKX exchanges. A long entered at 20000 with "0.003" is squared
                // at 19940 or lower, and a short at 20060 or higher. continue skips every other
                // check on this quote.
                if (X.Exchange != enumExchange.OKX)
                {
                    if (sti.狀態 == (int)enum狀態.作多)
                    {
                        if (qe.price <= sti.停損價)
                        {
                            await DoSquare(sti, qe, $"直接停損...{sti.狀態}");

                            continue;
                        }
                    }

                    if (sti.狀態 == (int)enum狀態.作空)
                    {
                        if (qe.price >= sti.停損價)
                        {
                            await DoSquare(sti, qe, $"直接停損...{sti.狀態}");

                            continue;
                        }
                    }
                }
                

                // Runs only for items that survived the hard stop, and before the exit-price
                // checks.
                檢查停損(sti, qe);

                if (sti.狀態 == (int)enum狀態.作多 && sti.多出場價 != null)
                {
                    if (qe.price >= sti.多出場價)
                    {
                        // Both exits are cleared after squaring so the next quote recomputes them
                        // from scratch.
                        await DoSquare(sti, qe, "以多出場價出場");

                        sti.多出場價 = null;
                        sti.空出場價 = null;

                        continue;
                    }
                }

                if (sti.狀態 == (int)enum狀態.作空 && sti.空出場價 != null)
                {
                    if (qe.price <= sti.空出場價)
                    {
                        await DoSquare(sti, qe, "以空出場價出場");

                        sti.多出場價 = null;
                        sti.空出場價 = null;

                        continue;
                    }
                }

                // No entry or reversal logic runs while an order is pending or an alert
                // confirmation is Waiting.
                if (sti.新單已掛) continue;
                if (sti.快訊確認 == enum快訊狀態.Waiting) continue;

                // Entry search for flat items. Targets come from the 進場價位 the item was created
                // with, e.g. 20000 gives a long trigger at 20002 and a short trigger at 19998.
                if (sti.狀態 == (int)enum狀態.空手)
                {
                    //做多 ----------------------------------------------------
                    if ((qe.price - sti.目標多) >= 0)
                    {
                        AddStgInfo(sti, $"拉高{qe.price}過{sti.目標多}...");
                        // On non-OKX exchanges the signal either blocks after too many stops,
                        // switches to 進出場 at the position cap, or records the long direction.
                        // Orders are only placed from here on OKX.
                        if (X.Exchange != enumExchange.OKX && sti.停損狀態 == enum停損狀態.停損 && 最多停損次數 <= sti.停損次數)
                        {
                            sti.停損狀態 = enum停損狀態.停損中;
                        }
                        else if (X.Exchange != enumExchange.OKX && 全部進場口數 <= Math.Max(Math.Abs(sti.交易中部位), Math.Abs(sti.掛單中部位)))
                        {
                            sti.停損狀態 = enum停損狀態.進出場;
                        }
                        else
                        {
                            sti.方向 = (int)enum方向.多;
                            sti.方向停損 = (int)enum方向.多;
                        }

                        Console.WriteLine($"買單送出...");

                        if (X.Exchange == enumExchange.OKX)
                        {
                            // Uses the pending quantity if there is one, otherwise a fresh size
                            // from 計算口數; the pos argument is -1 when that size is 0 and 0
                            // otherwise.
                            int filled = sti.掛單中部位 == 0 ? 計算口數(qe.price) : sti.掛單中部位;
                            
                            await DoBuyOrder(sti, filled is 0 ? -1 : 0, qe, "拉高過目標多：" + qe.price + " > " + sti.目標多);
                        }

                        // Records the quote price at this entry signal; the short branch writes
                        // the same field.
                        when_buy = qe.price;    //(市價單用) 20230213 OKX 直接停損用
                    }
                    //另一個方向 ----------------------------------------------------
                    else if ((qe.price - sti.目標空) <= 0)
                    {
                        AddStgInfo(sti, $"殺低{qe.price}破{sti.目標空}...");

                        if (X.Exchange != enumExchange.OKX && sti.停損狀態 == enum停損狀態.停損 && 最多停損次數 <= sti.停損次數)
                        {
                            sti.停損狀態 = enum停損狀態.停損中;
                        }
                        else if (X.Exchange != enumExchange.OKX && 全部進場口數 <= Math.Max(Math.Abs(sti.交易中部位), Math.Abs(sti.掛單中部位)))
                        {
                            sti.停損狀態 = enum停損狀態.進出場;
                        }
                        else
                        {
                            sti.方向 = (int)enum方向.空;
                            sti.方向停損 = (int)enum方向.空;
                        }

                        Console.WriteLine($"賣單送出...");

                        if (X.Exchange == enumExchange.OKX)
                        {
                            int filled = sti.掛單中部位 == 0 ? 計算口數(qe.price) : sti.掛單中部位;
                            
                            await DoSellOrder(sti, filled is 0 ? -1 : 0, qe, "殺低過目標空：" + qe.price + " < " + sti.目標空);
                        }

                        when_buy = qe.price;    //(市價單用) 20230213 OKX 直接停損用
                    }
                }
                else if (sti.方向 == (int)enum方向.多 && sti.交易中部位 < 0 && 最多停損次數 <= sti.stg.最多停損次數 && sti.stg.最多停損次數 > sti.停損次數)
                {
                    if (sti.停損狀態 == enum停損狀態.停損)
                    {
                        // While the price is still less than 直接停損差距 above 停損價, nothing happens on
                        // this quote.
                        if (qe.price - sti.停損價 < 直接停損差距)
                        {
                        }
                        else if (sti.狀態 == (int)enum狀態.作多)
                        {
                            await 停損后反方向(qe, sti, enum方向.多);
                        }
                    }
                    else if (sti.方向停損 == (int)enum方向.空)
                    {
                        // Runs the reversal once, then resets 方向停損 to 0 so it does not repeat on
                        // later quotes.
                        await 反方向停損(sti, qe, "上一單停損后反方向做多");
                        sti.方向停損 = 0;
                    }
                    else if (sti.停損狀態 == enum停損狀態.停損結束)
                    {
                        // Resets the item to flat before squaring; DoTrade inside DoSquare then
                        // sets 狀態 again from the remaining position.
                        sti.狀態 = (int)enum狀態.空手;
                        sti.停損狀態 = enum停損狀態.空;
                        sti.極值 = 0;
                        sti.方向 = 0;   //應該沒有用
                        await DoSquare(sti, qe, $"移除{sti.狀態}...");
                    }
                    else if (sti.停損狀態 == enum停損狀態.進出場)
                    {
                        // Only the price is truncated: 全部進場口數 2, 最近進場價 20000 and a quote of
                        // 20002.7 give 20002 - 20000 = 2, which clears 極值 and 方向.
                        if (全部進場口數 <= (int)qe.price - sti.最近進場價)
                        {
                            sti.極值 = 0;
                            sti.方向 = 0;   //應該沒有用
                        }
                    }
                }
                else if (sti.方向 == (int)enum方向.空 && sti.交易中部位 > 0 && 最多停損次數 <= sti.stg.最多停損次數 && sti.stg.最多停損次數 > sti.停損次數)
                {
                    if (sti.停損狀態 == enum停損狀態.停損)
                    {
                        if (sti.停損價 - qe.price < 直接停損差距)
                        {
                        }
                        else if (sti.狀態 == (int)enum狀態.作空)
                        {
                            await 停損后反方向(qe, sti, enum方向.空);
                        }
                    }
                    else if (sti.方向停損 == (int)enum方向.多)
                    {
                        await 反方向停損(sti, qe, "上一單停損后反方向放空");
                        sti.方向停損 = 0;
                    }
                    else if (sti.停損狀態 == enum停損狀態.停損結束)
                    {
                        sti.狀態 = (int)enum狀態.空手;
                        sti.停損狀態 = enum停損狀態.空;
                        sti.極值 = 0;
                        sti.方向 = 0;   //應該沒有用
                        await DoSquare(sti, qe, $"移除{sti.狀態}...");
                    }
                    else if (sti.停損狀態 == enum停損狀態.進出場)
                    {
                        // Short-side distance: 20000 - (int)19997.4 = 3, which is at least 2, so
                        // the direction is cleared.
                        if (全部進場口數 <= sti.最近進場價 - (int)qe.price)
                        {
                            sti.極值 = 0;
                            sti.方向 = 0;   //應該沒有用
                        }
                    }
                }
            }
        }

        public override bool IsLimitEnabled()
        {
            // Overrides the base, which always returns false.
            return 限價停利單;
        }

        /// <summary>
        /// Handles an update only when stgItem returns a StgItemBDS holding an order whose orderId
        /// string matches; otherwise it is ignored.
        /// </summary>
        public override void ApplyOrderUpdate(long orderId, string state, decimal price, decimal partial_filled)
        {
            if (stgItem("@@@ApplyOrderUpdate") is StgItemBDS sti && sti.orders.FirstOrDefault(o => o.orderId == orderId.ToString()) is ClsOrder ord)
            {
                print($"stgItem orders:{sti.orders.Count} listeners:{FtxProcess.wsOrderRunId.Count}");

                if (sti.IsOrderId(orderId))
                {
                    // The order is treated as complete when it is closed and its quantity covers
                    // 總口數, the sum of absolute live positions. The order is cancelled, and the
                    // waiter registered in wsOrderRunId is removed and released. TryRemove makes
                    // sure it is released only once.
                    if (state == "closed" && 
                        ord.qty >= 總口數)
                    {
                        CancelOrder(ord.coin, orderId);

                        print($"closed orderId={orderId}");

                        // notify completion
                        if (FtxProcess.wsOrderRunId.TryRemove(orderId.ToString(), out var tcs))
                        {
                            tcs.TrySetResult();
                        }
                    }

                    // Cannot overlap with the block above, which needs ord.qty >= 總口數. Example:
                    // 總口數 3 and partial_filled 1 leave 2 to place.
                    if (ord.qty < 總口數)
                    {
                        decimal remaining = 總口數 - partial_filled;

                        print($"not completed, remaining {remaining}!!");

                        if (state == "closed")
                        {
                            // Nothing is left by this count even though the order reported short,
                            // so the order is only cancelled again.
                            if (remaining <= 0)
                            {
                                print($"expected to be completed, cancel again!!");
                                CancelOrder(ord.coin, orderId);
                            }
                            else // place again
                            {
                                sti.Trading = false;

                                print($"create a market order !! with sti = {sti.國際碼} at {sti.進場價位} qe price {price}");
                                // The remainder is re-sent signed by state: for a short, 2 becomes
                                // -2. Config value 2 selects a market order; any other value sends
                                // a limit order at the update price.
                                decimal qty = (sti.狀態 == (int)enum狀態.作空 ? -1 : 1) * Math.Abs(remaining);   //空單為負

                                // 市價/限價 2/3
                                if (X.GetVRDef<int>("DJConfig", "FTXOrder", "FTX限價或市價單") == 2)
                                {
                                    市價單($"{Math.Abs(remaining)}BTC的市價{((sti.狀態 == (int)enum狀態.作空) ? "空單" : "多單")}", X.MarketSymbol, qty);
                                }
                                else LimitOrder($"{Math.Abs(remaining)}BTC的市價{((sti.狀態 == (int)enum狀態.作空) ? "空單" : "多單")}", X.MarketSymbol, qty, price);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds the quote price at the most recent entry signal, written by both entry branches in
        /// ExecQuote.
        /// </summary>
        decimal when_buy = 0;       //20230213 市價單用直接停損
    }
}
