/*
 * Process-wide state for the worker: a log4net logger, a Firestore database handle, the
 * application directory, a worker id, one Env record and UTC clock helpers. Changes to Env go
 * through Edit, which holds a lock on that record while the callback runs. The Order, Position and
 * capacityIdx properties read the record directly, outside that lock.
 */
using Google.Cloud.Firestore;
using log4net;

namespace QuantConnect.Brokerages.Ftx
{
    /// <summary>
    /// worker 的共用狀態：log、Firestore、環境紀錄
    /// </summary>
    public static class FtxBrokerage
    {
        public static readonly ILog log = LogManager.GetLogger(typeof(FtxBrokerage));
        /// <summary>
        /// baseDocument dereferences this on every read, so this field must be assigned before that
        /// property is used.
        /// </summary>
        public static FirestoreDb doc;
        public static string exeDir = AppContext.BaseDirectory;
        public static string WorkerId;
        // coinlist 所在的文件
        public static DocumentReference baseDocument => doc.Collection("base").Document("ftx");

        public class Env
        {
            public string ServerInfo, ServerWorkerId, ServerStatus1, full正常運行時間, HostName, HostByName, HostSN, WorkerId, MyExchange, 会员;
            public DateTime ServerStartTime0, ServerStartTime;
            public int 正常運行時間;
            public decimal capacityIdx;
            public Dictionary<string, Messages.Order> Order = new();
            public Dictionary<string, Messages.Position> Position = new();
        }

        static readonly Env env = new();

        public static void Edit(Action<Env> edit)
        {
            lock (env) edit(env);
        }

        /// <summary>
        /// These return the dictionary instances held by env itself, not copies, so callers see
        /// every later Edit.
        /// </summary>
        public static Dictionary<string, Messages.Order> Order => env.Order;
        public static Dictionary<string, Messages.Position> Position => env.Position;
        public static decimal capacityIdx => env.capacityIdx;
        public static int month => DateTime.UtcNow.Month;
        public static int hour => DateTime.UtcNow.Hour;
        public static int minute => DateTime.UtcNow.Minute;

        /// <summary>
        /// At 12:00:45.250 UTC the tick remainder is 45.25 s, which gives 14.75 s. Exactly on a
        /// minute boundary the result is a full minute, never zero.
        /// </summary>
        public static TimeSpan GetTimespanNextMinute() => TimeSpan.FromTicks(TimeSpan.TicksPerMinute - DateTime.UtcNow.Ticks % TimeSpan.TicksPerMinute);
    }
}

namespace QuantConnect.Brokerages.Ftx.Messages
{
    public class Order
    {
        public string Status;
    }

    public class Position
    {
        public decimal NetSize;
    }
}
