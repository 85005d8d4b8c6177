/*
 * Trades at random on every throttled quote, which exercises the base order and storage path. Each
 * item may close its position or open a random-sized one in a random direction, depending on 進場機率
 * and 最多口數.
 */
using static calbeTia.FtxProcess;
using static calbeTia.Utility;

namespace calbeTia
{
    public class StgItemRandBS : StgItemBase
    {
    }

    public class StgRandBS : StgBase
    {
        public StgRandBS() : base()
        {
        }

        public decimal 進場機率 { get; set; }
        public int 最多口數 { get; set; }

        public override StgItemBase CreateStgItem(DateTime dt, decimal price)
        {
            // Calls the base for its symbol setting and flat-item check, then discards the base
            // item.
            base.CreateStgItem(dt, price);
            return new StgItemRandBS { 進場日期 = dt, 進場價位 = price };
        }

        public override void Start()
        {
            base.Start();
        }

        public override async Task ExecQuote(QuoteEntry qe)
        {
            for (int i = listStgItem.Count - 1; i >= 0; i--)
            {
                StgItemBase sti = listStgItem[i];

                var m = Math.Abs(sti.交易中部位);

                // An item only acts when its absolute position is below a random draw between 0
                // and 最多口數.
                if (m < intRandom(0, 最多口數))
                {
                    var p = rnd.NextDouble();

                    if (p <= (double)進場機率 || m == 0)
                    {
                        // A flat item opens 3 to 10 units with a random sign; an open item is
                        // always closed in full by trading the negated position.
                        var pos = sti.交易中部位 == 0 ? intRandom(3, 10) : -sti.交易中部位;
                        if (sti.交易中部位 == 0 && intRandom(0, 1) == 0) pos = -pos;
                        await DoTrade(sti, pos, qe, pos < 0 ? $"做空{-pos}" : $"做多{pos}");
                    }
                }
            }
        }
    }
}
