// Stand-in for the FTX C# client (FtxApi) and the FTX exchange, which no longer exist: a small simulated exchange,
// one per process and shared by every ftx_RestApp (one account), loaded from the JSON file named by env var FTX_DATA
// (default ftx-data.json beside this assembly): account, balances, positions, markets, futures.
// Orders really fill: market at the ask (buy) / bid (sell), limit at its price when marketable, else open until cancelled
// or a price change makes it marketable. A fill moves the position and the USD balance (-signed size * price);
// Collateral = balances' USD value + cost of open positions (netSize * entryPrice); TotalAccountValue = Collateral + unrealised pnl at mark.
// OrderChanged is the websocket `orders` channel: "new", "open", "closed" updates raised on every client.
using Newtonsoft.Json;

namespace FtxApi;

/// <summary>
/// All public calls run synchronously inside one static lock and return an already completed or
/// faulted task. Results and event arguments are JSON copies, and order events are raised after the
/// lock is released.
/// </summary>
public enum OrderSide { Buy, Sell }

public class ftx_ApiCredentials
{
    public ftx_ApiCredentials(string key, string secret) { Key = key; Secret = secret; }
    public string Key { get; }
    public string Secret { get; }
    public static ftx_ApiCredentials TestCredentials => new("test-key", "test-secret");
}

public class FtxAccountInfo
{
    public decimal Leverage { get; set; }
    public decimal MarginFraction { get; set; }
    public decimal MaintenanceMarginRequirement { get; set; }
    public decimal Collateral { get; set; }
    public decimal TotalAccountValue { get; set; }
}

public class FtxBalance
{
    public string coin { get; set; }
    public decimal total { get; set; }
    public decimal free { get; set; }
    public decimal usdValue { get; set; }
}

public class FtxPosition
{
    public string future { get; set; }
    public decimal size { get; set; }
    public string side { get; set; }
    public decimal netSize { get; set; }
    public decimal entryPrice { get; set; }
    public decimal realizedPnl { get; set; }
}

public class FtxMarket
{
    public string name { get; set; }
    public bool? enabled { get; set; }
    public decimal last { get; set; }
    public decimal bid { get; set; }
    public decimal ask { get; set; }
    public decimal price { get; set; }
    public decimal markPrice { get; set; }
}

public class FtxFuture
{
    public string name { get; set; }
    public bool expired { get; set; }
    public DateTime? expiry { get; set; }
    public decimal mark { get; set; }
    public decimal last { get; set; }
}

public class FtxOrder
{
    public long id { get; set; }
    public string market { get; set; }
    public string side { get; set; }
    public string type { get; set; }
    public decimal price { get; set; }
    public decimal size { get; set; }
    public decimal filledSize { get; set; }
    public decimal remainingSize { get; set; }
    public decimal avgFillPrice { get; set; }
    public string status { get; set; }
    public DateTime createdAt { get; set; }
}

public interface IFtxResult
{
    string result { get; set; }
    ftx_RestApp client { get; set; }
    List<FtxOrder> newWs { get; set; }
}

class FtxResult : IFtxResult
{
    public string result { get; set; }
    public ftx_RestApp client { get; set; }
    public List<FtxOrder> newWs { get; set; }
}

class Exchange
{
    public FtxAccountInfo account = new();
    public List<FtxBalance> balances = new();
    public List<FtxPosition> positions = new();
    public List<FtxMarket> markets = new();
    public List<FtxFuture> futures = new();
    [JsonIgnore] public Dictionary<long, FtxOrder> orders = new();
    [JsonIgnore] public long nextId = 1;
}

public class ftx_RestApp
{
    static readonly object gate = new();
    static Exchange ex;
    static readonly List<ftx_RestApp> clients = new();

    public event Action<FtxOrder> OrderChanged;

    /// <summary>
    /// The credentials are ignored here: nothing is signed and any key works, whereas the FTX API
    /// rejected requests without a valid signed key.
    /// </summary>
    public ftx_RestApp(ftx_ApiCredentials credentials)
    {
        lock (gate) clients.Add(this);
    }

    // drops the exchange (and its clients): the next call reloads the data file
    public static void ResetExchange()
    {
        lock (gate) { ex = null; clients.Clear(); }
    }

    public static void SetMarketPrice(string market, decimal price)
    {
        var changed = new List<FtxOrder>();
        lock (gate)
        {
            var m = Load().markets.FirstOrDefault(n => n.name == market) ?? throw new Exception($"unknown market {market}");
            m.last = m.bid = m.ask = m.price = m.markPrice = price;
            foreach (var o in ex.orders.Values.Where(o => o.market == market && o.status == "open" && Marketable(o, m)).ToList())
                changed.Add(Fill(o, o.price));
        }
        Raise(changed);
    }

    public Task<FtxAccountInfo> GetAccountInfo() => Run(() =>
    {
        var a = Copy(Load().account);
        a.Collateral = Balances().Sum(b => b.usdValue) + ex.positions.Sum(p => p.netSize * p.entryPrice);
        a.TotalAccountValue = a.Collateral + ex.positions.Sum(p => p.netSize * (Mark(p.future) - p.entryPrice));
        return a;
    });

    public Task<IEnumerable<FtxBalance>> Balance() => Run(() => { Load(); return (IEnumerable<FtxBalance>)Balances(); });

    public Task<IEnumerable<FtxPosition>> AccountPosition() => Run(() => (IEnumerable<FtxPosition>)Copy(Load().positions));

    public Task<IEnumerable<FtxMarket>> Markets() => Run(() => (IEnumerable<FtxMarket>)Copy(Load().markets));

    public Task<IEnumerable<FtxFuture>> Futures() => Run(() =>
    {
        var list = Copy(Load().futures);
        foreach (var f in list) f.mark = f.last = Mark(f.name);
        return (IEnumerable<FtxFuture>)list;
    });

    public Task<FtxOrder> Market_orderAsync(string marketSymbol, OrderSide side, decimal size, decimal price = 0) => Order(marketSymbol, side, size, 0, "market");

    public Task<FtxOrder> Limit_orderAsync(string marketSymbol, OrderSide side, decimal size, decimal price) => Order(marketSymbol, side, size, price, "limit");

    public Task<FtxOrder> GetOrderStatus(long id) => Run(() =>
        Load().orders.TryGetValue(id, out var o) ? Copy(o) : throw new Exception("Order not found"));

    // null = every open order; the "closed" updates follow shortly after, as FTX's queued cancel does
    public Task<IFtxResult> CancelOrder(string id) => Run(() =>
    {
        Load();
        var r = new FtxResult { client = this };
        List<FtxOrder> found;
        if (id == null) found = ex.orders.Values.Where(o => o.status == "open").ToList();
        else if (long.TryParse(id, out var n) && ex.orders.TryGetValue(n, out var o)) found = new() { o };
        else found = new();
        if (found.Count == 0) r.result = "Order not found";
        else if (found.Any(o => o.status != "open")) r.result = "Order already closed";
        else
        {
            var closed = new List<FtxOrder>();
            foreach (var o in found)
            {
                o.status = "closed";
                o.remainingSize = 0;
                closed.Add(Copy(o));
            }
            r.result = "default";
            Task.Run(async () => { await Task.Delay(50); Raise(closed); });
        }
        return (IFtxResult)r;
    });

    Task<FtxOrder> Order(string marketSymbol, OrderSide side, decimal size, decimal price, string type)
    {
        var changed = new List<FtxOrder>();
        var task = Run(() =>
        {
            var m = Load().markets.FirstOrDefault(n => n.name == marketSymbol) ?? throw new Exception($"unknown market {marketSymbol}");
            if (m.enabled != true) throw new Exception($"market {marketSymbol} is disabled");
            if (ex.futures.Any(f => f.name == marketSymbol && f.expired)) throw new Exception($"future {marketSymbol} has expired");
            if (size <= 0) throw new Exception($"size {size} must be positive");
            var o = new FtxOrder
            {
                id = ex.nextId++, market = marketSymbol, side = side == OrderSide.Buy ? "buy" : "sell", type = type, price = price,
                size = size, remainingSize = size, status = "new", createdAt = DateTime.UtcNow
            };
            ex.orders[o.id] = o;
            changed.Add(Copy(o));
            if (type == "market") changed.Add(Fill(o, o.side == "buy" ? m.ask : m.bid));
            else if (Marketable(o, m)) changed.Add(Fill(o, price));
            else { o.status = "open"; changed.Add(Copy(o)); }
            return Copy(o);
        });
        Raise(changed);
        return task;
    }

    static bool Marketable(FtxOrder o, FtxMarket m) => o.side == "buy" ? o.price >= m.ask : o.price <= m.bid;

    // fills the whole remaining size at price: moves the position and the USD balance
    static FtxOrder Fill(FtxOrder o, decimal price)
    {
        decimal q = o.side == "buy" ? o.size : -o.size;
        var p = ex.positions.FirstOrDefault(n => n.future == o.market);
        if (p == null) ex.positions.Add(p = new FtxPosition { future = o.market });
        if (p.netSize == 0 || Math.Sign(p.netSize) == Math.Sign(q))
            p.entryPrice = (p.netSize * p.entryPrice + q * price) / (p.netSize + q);
        else
        {
            p.realizedPnl += Math.Min(Math.Abs(q), Math.Abs(p.netSize)) * (price - p.entryPrice) * Math.Sign(p.netSize);
            if (Math.Abs(q) >= Math.Abs(p.netSize)) p.entryPrice = Math.Abs(q) == Math.Abs(p.netSize) ? 0 : price;
        }
        p.netSize += q;
        Sides(p);
        var usd = ex.balances.FirstOrDefault(b => b.coin == "USD");
        if (usd == null) ex.balances.Add(usd = new FtxBalance { coin = "USD" });
        usd.total -= q * price;
        o.filledSize = o.size;
        o.remainingSize = 0;
        o.avgFillPrice = price;
        o.status = "closed";
        return Copy(o);
    }

    static void Sides(FtxPosition p)
    {
        p.size = Math.Abs(p.netSize);
        p.side = p.netSize < 0 ? "sell" : "buy";
    }

    static List<FtxBalance> Balances()
    {
        var list = Copy(ex.balances);
        foreach (var b in list)
        {
            b.free = b.total;
            b.usdValue = b.coin == "USD" ? b.total : b.total * Mark(b.coin + "-PERP");
        }
        return list;
    }

    static decimal Mark(string market) => ex.markets.FirstOrDefault(m => m.name == market)?.markPrice ?? 0;

    static Exchange Load()
    {
        if (ex != null) return ex;
        var file = Environment.GetEnvironmentVariable("FTX_DATA") ?? Path.Combine(AppContext.BaseDirectory, "ftx-data.json");
        ex = JsonConvert.DeserializeObject<Exchange>(File.ReadAllText(file));
        ex.positions.ForEach(Sides);
        return ex;
    }

    static Task<T> Run<T>(Func<T> f)
    {
        try { lock (gate) return Task.FromResult(f()); }
        catch (Exception e) { return Task.FromException<T>(e); }
    }

    static T Copy<T>(T o) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(o));

    // every handler of every client gets its own copy; a throwing handler is ignored
    static void Raise(List<FtxOrder> changed)
    {
        List<ftx_RestApp> all;
        lock (gate) all = clients.ToList();
        foreach (var o in changed)
            foreach (var c in all)
                foreach (var h in c.OrderChanged?.GetInvocationList() ?? Array.Empty<Delegate>())
                    try { ((Action<FtxOrder>)h)(Copy(o)); } catch { }
    }
}
