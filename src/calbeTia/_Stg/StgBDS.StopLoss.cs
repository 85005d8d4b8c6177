/*
 * Stop-loss steps for StgBDS. They track the best price since entry, mark an item stopped when the
 * price crosses 停損價, and square or reverse the position through DoSquare, DoBuyOrder and
 * DoSellOrder.
 */
namespace calbeTia
{
    public partial class StgBDS
    {
        public decimal 直接停損差距 { get; set; }

        public override StgItemBase CreateStgItem(DateTime dt, decimal price)
        {
            // The base result is discarded; a StgItemBDS is returned instead.
            base.CreateStgItem(dt, price);
            return new StgItemBDS { 進場日期 = dt, 進場價位 = price };
        }

        //進場後, 部位方向上的極值 (空手為0)
        decimal 比較極值(StgItemBDS sti, decimal price)
        {
            if (sti.交易中部位 == 0) return 0;
            if (sti.極值 == 0) return price;
            // Long with 極值 100 at price 103 gives 103; short with 極值 100 at price 103 keeps 100.
            return sti.交易中部位 > 0 ? Math.Max(sti.極值, price) : Math.Min(sti.極值, price);
        }

        //價格穿過停損價: 設停損狀態, 停損次數加一
        void 檢查停損(StgItemBDS sti, QuoteEntry qe)
        {
            // Once stopped, an item stays stopped, so 停損次數 counts only transitions into 停損.
            if (sti.停損狀態 == enum停損狀態.停損) return;

            if ((sti.狀態 == (int)enum狀態.作多 && qe.price <= sti.停損價) || (sti.狀態 == (int)enum狀態.作空 && qe.price >= sti.停損價))
            {
                sti.停損狀態 = enum停損狀態.停損;
                sti.停損次數++;
                AddStgInfo(sti, $"停損{sti.停損次數}: {qe.price} 過 {sti.停損價}");
            }
        }

        //停損後, 平倉並反方向進場
        async Task 停損后反方向(QuoteEntry qe, StgItemBDS sti, enum方向 方向)
        {
            await DoSquare(sti, qe, $"停損后反方向...{方向}");

            // Enters opposite to 方向: after a long is squared, it goes short.
            if (方向 == enum方向.多) await DoSellOrder(sti, 0, qe, "停損后反方向放空");
            else await DoBuyOrder(sti, 0, qe, "停損后反方向做多");
        }

        //反方向的部位停損
        async Task 反方向停損(StgItemBDS sti, QuoteEntry qe, string msg)
        {
            await DoSquare(sti, qe, msg);
        }
    }
}
