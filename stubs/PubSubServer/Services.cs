// Stands in for the Google Cloud Pub/Sub server (in-memory topics and subscriptions): the Publisher and Subscriber gRPC services.
using Google.Cloud.PubSub.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace PubSubStandIn
{
    /// <summary>Topics are made on first use, so publishing needs no CreateTopic.</summary>
    public class PublisherService : Publisher.PublisherBase
    {
        readonly Store store;
        public PublisherService(Store store) { this.store = store; }

        public override Task<PublishResponse> Publish(PublishRequest request, ServerCallContext context)
        {
            // Publishing to a topic that was never created succeeds here, whereas Pub/Sub answers
            // NotFound.
            return Task.FromResult(new PublishResponse { MessageIds = { store.Publish(request.Topic, request.Messages) } });
        }
    }

    public class SubscriberService : Subscriber.SubscriberBase
    {
        readonly Store store;
        readonly IHostApplicationLifetime life;
        public SubscriberService(Store store, IHostApplicationLifetime life) { this.store = store; this.life = life; }

        public override Task<Subscription> CreateSubscription(Subscription request, ServerCallContext context)
        {
            // The topic is not checked here, unlike Pub/Sub, which rejects a subscription to a
            // missing topic with NotFound.
            store.Create(request.Name, request.Topic);
            if (request.AckDeadlineSeconds == 0) request.AckDeadlineSeconds = 10;
            return Task.FromResult(request);
        }

        public override Task<Subscription> GetSubscription(GetSubscriptionRequest request, ServerCallContext context)
        {
            return Task.FromResult(new Subscription { Name = request.Subscription, Topic = store.Check(request.Subscription) });
        }

        public override Task<Empty> Acknowledge(AcknowledgeRequest request, ServerCallContext context)
        {
            // A missing subscription is silently ignored here, where Pub/Sub answers NotFound.
            store.Ack(request.Subscription, request.AckIds);
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> ModifyAckDeadline(ModifyAckDeadlineRequest request, ServerCallContext context)
        {
            foreach (var id in request.AckIds) store.Extend(request.Subscription, id, request.AckDeadlineSeconds);
            return Task.FromResult(new Empty());
        }

        /// <summary>Sends due messages and takes acks and deadline changes until the client closes the stream or the server stops.</summary>
        public override async Task StreamingPull(IAsyncStreamReader<StreamingPullRequest> requestStream, IServerStreamWriter<StreamingPullResponse> responseStream, ServerCallContext context)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, life.ApplicationStopping);
            if (!await requestStream.MoveNext(cts.Token)) return;
            var first = requestStream.Current;
            string name = first.Subscription;
            store.Check(name);
            int deadline = first.StreamAckDeadlineSeconds > 0 ? first.StreamAckDeadlineSeconds : 10;
            Apply(name, first);
            var reading = Task.Run(async () => { while (await requestStream.MoveNext(cts.Token)) Apply(name, requestStream.Current); });
            while (!reading.IsCompleted && !cts.IsCancellationRequested)
            {
                // Flow-control limits from the first request are ignored here: every due message
                // is sent at once.
                var due = store.Take(name, deadline);
                if (due.Count > 0) await responseStream.WriteAsync(new StreamingPullResponse { ReceivedMessages = { due } });
                await Task.WhenAny(reading, Task.Delay(50, cts.Token));
            }
        }

        void Apply(string name, StreamingPullRequest request)
        {
            store.Ack(name, request.AckIds);
            for (int i = 0; i < request.ModifyDeadlineAckIds.Count; i++)
                store.Extend(name, request.ModifyDeadlineAckIds[i], request.ModifyDeadlineSeconds[i]);
        }
    }
}
