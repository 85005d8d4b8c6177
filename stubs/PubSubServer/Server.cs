// Stands in for the Google Cloud Pub/Sub server (in-memory topics and subscriptions), served over gRPC.
using Google.Cloud.PubSub.V1;
using Grpc.Core;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace PubSubStandIn
{
    public static class Server
    {
        /// <summary>Builds the stand-in; it listens where --urls says, HTTP/2 without TLS.</summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.WebHost.ConfigureKestrel(k => k.ConfigureEndpointDefaults(e => e.Protocols = HttpProtocols.Http2));
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.Logging.AddFilter("Grpc", LogLevel.Warning);
            builder.Services.AddGrpc();
            builder.Services.AddSingleton<Store>();
            var app = builder.Build();
            app.MapGrpcService<PublisherService>();
            app.MapGrpcService<SubscriberService>();
            return app;
        }

        public static void Main(string[] args) => Build(args).Run();
    }

    /// <summary>Subscriptions by name, each with the messages it holds until they are acknowledged.</summary>
    public class Store
    {
        class Entry { public ReceivedMessage Message; public DateTime Due; }
        class Sub { public string Topic; public List<Entry> Entries = new List<Entry>(); }

        readonly Dictionary<string, Sub> subs = new Dictionary<string, Sub>();
        long lastId;

        public void Create(string name, string topic)
        {
            lock (subs)
            {
                if (subs.ContainsKey(name)) throw new RpcException(new Status(StatusCode.AlreadyExists, "Subscription already exists: " + name));
                subs[name] = new Sub { Topic = topic };
            }
        }

        /// <summary>The topic of the subscription; NotFound when it does not exist.</summary>
        public string Check(string name)
        {
            lock (subs)
                return subs.TryGetValue(name, out var s) ? s.Topic : throw new RpcException(new Status(StatusCode.NotFound, "Subscription does not exist: " + name));
        }

        /// <summary>Gives each message an id and publish time and hands it to every subscription of the topic.</summary>
        public List<string> Publish(string topic, IEnumerable<PubsubMessage> messages)
        {
            var ids = new List<string>();
            lock (subs)
                foreach (var m in messages)
                {
                    var msg = m.Clone();
                    msg.MessageId = (++lastId).ToString();
                    msg.PublishTime = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime(DateTime.UtcNow);
                    ids.Add(msg.MessageId);
                    foreach (var s in subs.Values.Where(s => s.Topic == topic))
                        s.Entries.Add(new Entry { Message = new ReceivedMessage { AckId = msg.MessageId, Message = msg }, Due = DateTime.MinValue });
                }
            return ids;
        }

        /// <summary>Messages due for delivery; they come again when not acknowledged within the deadline.</summary>
        public List<ReceivedMessage> Take(string name, int deadlineSeconds)
        {
            var now = DateTime.UtcNow;
            lock (subs)
            {
                var due = subs[name].Entries.Where(e => e.Due <= now).ToList();
                due.ForEach(e => e.Due = now.AddSeconds(deadlineSeconds));
                return due.Select(e => e.Message).ToList();
            }
        }

        public void Ack(string name, IEnumerable<string> ackIds)
        {
            lock (subs)
                if (subs.TryGetValue(name, out var s)) s.Entries.RemoveAll(e => ackIds.Contains(e.Message.AckId));
        }

        /// <summary>Sets the deadline of the given messages; 0 delivers them again at once.</summary>
        public void Extend(string name, string ackId, int seconds)
        {
            lock (subs)
                if (subs.TryGetValue(name, out var s))
                    foreach (var e in s.Entries.Where(e => e.Message.AckId == ackId)) e.Due = DateTime.UtcNow.AddSeconds(seconds);
        }
    }
}
