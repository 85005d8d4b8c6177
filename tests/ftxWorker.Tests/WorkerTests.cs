/*
 * Runs the worker end to end over Pub/Sub. A fixture hosts an in-process Pub/Sub server, collects
 * everything published on the server topic into a shared reply queue, and publishes to the client
 * topic. It starts Program.Main twice, each time after TestEnv.Fresh rebuilds the data files. The
 * tests share that one fixture and read both the queued replies and the worker's Global state,
 * polling with bounded tries instead of waiting on signals.
 */
using System.Collections.Concurrent;
using calbeTia;
using Google.Api.Gax;
using Google.Cloud.PubSub.V1;
using Google.Protobuf;
using Grpc.Core;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ftxWorker.Tests
{
    /// <summary>
    /// The worker started by Program.Main against the Pub/Sub stand-in hosted in-process:
    /// once with the agent's leverage at 0, then with the seed as shipped (the run the tests talk to).
    /// </summary>
    public class WorkerFixture : IAsyncLifetime
    {
        WebApplication server;
        SubscriberClient serverQ;
        PublisherClient clientQ;
        /// <summary>
        /// Every message received on the server topic, in arrival order; it is never cleared, so
        /// tests use Skip(from) to look only at replies after a given point.
        /// </summary>
        public readonly ConcurrentQueue<ClsPackage> replies = new();
        /// <summary>
        /// Attached to the root logger only after the second start, so it holds log events from the
        /// run the tests use.
        /// </summary>
        public readonly MemoryAppender logs = new();
        /// <summary>
        /// Global.account.Leverage as read after the first start, where the seed gives the agent
        /// leverage 0.
        /// </summary>
        public int leverageWhenAgentHasNone;
        public string subscribedTopic;

        public async Task InitializeAsync()
        {
            // Port 0 lets the OS choose a free port; the real host:port is read back from
            // server.Urls and exported as PUBSUB_EMULATOR_HOST, so every builder using
            // EmulatorOrProduction connects here.
            server = PubSubStandIn.Server.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await server.StartAsync();
            Environment.SetEnvironmentVariable("PUBSUB_EMULATOR_HOST", new Uri(server.Urls.First()).Authority);
            var api = await new SubscriberServiceApiClientBuilder { EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.BuildAsync();
            var listener = new SubscriptionName(Global.projectId, "test-serverQ");
            // Created before any worker starts, so replies published during startup are already
            // captured; the ack deadline is 60 seconds.
            await api.CreateSubscriptionAsync(listener, new TopicName(Global.projectId, Global.topicServer), null, 60);
            serverQ = await new SubscriberClientBuilder { SubscriptionName = listener, EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.BuildAsync();
            // The start task is discarded so setup goes on while the subscriber runs; each message
            // is deserialized as ClsPackage and acked.
            _ = serverQ.StartAsync((m, _) =>
            {
                replies.Enqueue(JsonConvert.DeserializeObject<ClsPackage>(m.Data.ToStringUtf8()));
                return Task.FromResult(SubscriberClient.Reply.Ack);
            });
            clientQ = await new PublisherClientBuilder { TopicName = new TopicName(Global.projectId, Global.topicClient), EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.BuildAsync();

            TestEnv.Fresh();
            var seed = JObject.Parse(File.ReadAllText(TestEnv.FirestoreFile));
            // Leverage 0 on this agent document lets the first run show which leverage the worker
            // falls back to.
            seed["agent/srUqzcKq"]["leverage"] = 0;
            File.WriteAllText(TestEnv.FirestoreFile, seed.ToString());
            await StartProgram(api, 1);
            // Read at once, because the second start overwrites Global.account.
            leverageWhenAgentHasNone = Global.account.Leverage;

            // Fresh copies the seed again, so the second run sees it unmodified.
            TestEnv.Fresh();
            subscribedTopic = await StartProgram(api, 1);
            ((Hierarchy)log4net.LogManager.GetRepository(typeof(Program).Assembly)).Root.AddAppender(logs);
        }

        /// <summary>
        /// Starts Program.Main without awaiting it and waits until its subscription exists. It then
        /// publishes a probe and waits for at least `listening` more ANY replies than were already
        /// queued.
        /// </summary>
        async Task<string> StartProgram(SubscriberServiceApiClient api, int listening)
        {
            // Waits while the current time, formatted to the second, equals Global.subscriptionId
            // from index 3 on; on the first start the id is null, so the comparison is false and
            // it goes straight on.
            var last = Global.subscriptionId;
            while (DateTime.Now.ToString("yyyyMMdd-HHmmss") == last?[3..]) await Task.Delay(100);
            _ = Program.Main(new[] { TestEnv.WorkerId });
            string topic;
            for (int i = 0; ; i++)
            {
                await Task.Delay(200);
                // Global.subscriptionId is read on every try, so it picks up the id once Main has
                // set it. RpcException is swallowed for the first 150 tries (about 30 s at 200
                // ms); after that it propagates.
                try { topic = (await api.GetSubscriptionAsync(new SubscriptionName(Global.projectId, Global.subscriptionId))).Topic; break; }
                catch (RpcException) when (i < 150) { }
            }
            // every started worker answers before the next start takes over Global.subscriptionId
            var answered = replies.Count(p => p.action == "ANY") + listening;
            // The "?" probe is answered with an ANY reply, as the remote-command test checks.
            await Publish(new { action = "ANY", messsage = "?" });
            // Polls up to 300 times at 100 ms, about 30 s, then throws.
            for (int i = 0; replies.Count(p => p.action == "ANY") < answered; i++)
                if (i < 300) await Task.Delay(100); else throw new TimeoutException("worker not listening");
            return topic;
        }

        public async Task Publish(object package) => await clientQ.PublishAsync(JsonConvert.SerializeObject(package));

        /// <summary>
        /// Polls up to 100 times at 100 ms until `count` matches appear after index `from`. It
        /// returns every match found, which can be fewer on timeout or more if extras arrived, so
        /// callers assert on the list.
        /// </summary>
        public async Task<List<ClsPackage>> Replies(Func<ClsPackage, bool> match, int count = 1, int from = 0)
        {
            for (int i = 0; i < 100 && replies.Skip(from).Count(match) < count; i++) await Task.Delay(100);
            return replies.Skip(from).Where(match).ToList();
        }

        public async Task DisposeAsync()
        {
            // Logs the agent out before stopping the subscriber, the publisher and the server.
            await Global.agent.DoLogout();
            await serverQ.StopAsync(CancellationToken.None);
            await clientQ.ShutdownAsync(CancellationToken.None);
            await server.StopAsync();
        }
    }

    /// <summary>
    /// As a collection fixture, one WorkerFixture is built for all tests in the "Worker"
    /// collection, and those tests do not run in parallel with each other.
    /// </summary>
    [CollectionDefinition("Worker")]
    public class WorkerCollection : ICollectionFixture<WorkerFixture> { }

    [Collection("Worker")]
    public class WorkerTests
    {
        readonly WorkerFixture w;
        public WorkerTests(WorkerFixture w) => this.w = w;

        [Fact]
        public async Task StartUp_joins_settings_strategy_agent_and_subscription()
        {
            var agent = await Global.firestore.Get("agent", Global.agentId);
            Assert.Equal("1.0.0", agent.GetValue<string>("version"));
            Assert.True(agent.ToDictionary().ContainsKey("lastOnline"));
            Assert.Equal(10, w.leverageWhenAgentHasNone);   // the exchange's
            Assert.Equal(2, Global.account.Leverage);       // min(user 2, agent 3)
            Assert.Equal((15, 3), (Global.setting.keepDays, Global.setting.leverage));
            Assert.IsType<StgBDS>(Global.workStrategy);
            Assert.Equal("BTC-PERP", Global.tradeCoin);
            Assert.True(Global.agent.IsLogin);
            Assert.Equal(new TopicName(Global.projectId, Global.topicClient).ToString(), w.subscribedTopic);
        }

        [Fact]
        public async Task Quote_of_the_strategy_coin_reaches_the_strategy_and_others_do_not()
        {
            var before = Global.workStrategy.目前報價;
            await w.Publish(new { action = "QUOTE", qe = new { timestamp = DateTime.Now, symbol = "ETH-PERP", price = 1234m } });
            // The fixed one-second wait gives the ETH-PERP quote time to arrive; the value must
            // still be unchanged afterwards.
            await Task.Delay(1000);
            Assert.Equal(before, Global.workStrategy.目前報價);
            await w.Publish(new { action = "QUOTE", qe = new { timestamp = DateTime.Now, symbol = "BTC-PERP", price = 20001m } });
            for (int i = 0; i < 50 && Global.workStrategy.目前報價 != 20001m; i++) await Task.Delay(100);
            Assert.Equal(20001m, Global.workStrategy.目前報價);
        }

        [Fact]
        public async Task Heartbeat_is_published_on_serverQ()
        {
            var diag = await w.Replies(p => p.action == "DIAG");
            // The message carries "running" JSON-serialized, quotes included, so it is compared
            // against the serialized string.
            Assert.Equal(JsonConvert.SerializeObject("running"), diag[0].messsage);
        }

        [Fact]
        public async Task Remote_commands_answer_or_override()
        {
            // Counting starts here, which leaves out replies from earlier tests and the startup
            // probes.
            var from = w.replies.Count;
            // None of these four may produce a reply; only the two answers to "?" are expected as
            // ANY.
            foreach (var ignored in new[] { "__HEARTBEAT__", "DIAG", "STATUS", "" })
                await w.Publish(new { action = "ANY", messsage = ignored });
            foreach (var cmd in new[] { "P12", "U5", "ON", "OFF", "-P3", "+U4", "?" })
                await w.Publish(new { action = "ANY", messsage = cmd });

            // both started workers listen on clientQ, so each command is answered twice
            var status = await w.Replies(p => p.action == "ANY", 2, from);
            Assert.All(status, p => Assert.Equal(Global.workStrategy.GetStatusInfo(), p.messsage));
            // Six commands times two workers gives 12. Sorting ordinally removes arrival order,
            // and both ON and OFF report value -2.
            var overrides = (await w.Replies(p => p.action == "OVERRIDE", 12, from)).Select(p => $"{p.messsage}={p.value}").Order(StringComparer.Ordinal);
            Assert.Equal(new[] { "+U4=4", "+U4=4", "-P3=3", "-P3=3", "OFF=-2", "OFF=-2", "ON=-2", "ON=-2", "P12=12", "P12=12", "U5=5", "U5=5" }, overrides);
            // After this pause, the exact counts show that no extra reply arrived late.
            await Task.Delay(500);
            Assert.Equal(12, w.replies.Skip(from).Count(p => p.action == "OVERRIDE"));
            Assert.Equal(2, w.replies.Skip(from).Count(p => p.action == "ANY"));
        }

        [Fact]
        public async Task Unknown_action_is_logged()
        {
            await w.Publish(new { action = "NOPE" });
            // Polls up to 50 times at 100 ms; the assertion then requires the full JSON of the
            // message in the log line.
            for (int i = 0; i < 50 && !w.logs.GetEvents().Any(e => e.RenderedMessage.Contains("unregistered message")); i++) await Task.Delay(100);
            Assert.Contains(w.logs.GetEvents(), e => e.RenderedMessage.Contains("unregistered message: {\"action\":\"NOPE\"}"));
        }
    }
}
