// Stand-in for the servers that alneVan talks to, so that it runs and is tested on this machine:
// - localhost:8085 (HTTP/2 without TLS, reached through PUBSUB_EMULATOR_HOST): a Google Cloud
//   Pub/Sub server with only the calls that the client makes;
// - localhost:8086: the Binance clock (GET /fapi/v1/time, through BINANCE_URL), the bot script
//   (GET /exec?say=TEXT, through TELE_URL), and POST /topics/NAME, which publishes its body on that
//   topic as the dashboard does.
// It prints every published message and every text sent to the bot.
using System.Collections.Concurrent;
using Google.Cloud.PubSub.V1;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Server.Kestrel.Core;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenLocalhost(8085, listen => listen.Protocols = HttpProtocols.Http2);
    kestrel.ListenLocalhost(8086, listen => listen.Protocols = HttpProtocols.Http1);
});
builder.Services.AddGrpc();
builder.Services.AddSingleton<Broker>();

var app = builder.Build();
app.MapGrpcService<PublisherService>();
app.MapGrpcService<SubscriberService>();
app.MapGet("/fapi/v1/time", () => Results.Text(
    "{\"serverTime\":" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "}", "application/json"));
app.MapGet("/exec", (string say) =>
{
    Console.WriteLine("bot: " + say);
    return "ok";
});
app.MapPost("/topics/{name}", async (string name, HttpRequest request, Broker broker) =>
{
    var text = await new StreamReader(request.Body).ReadToEndAsync();
    return broker.Publish(name, new PubsubMessage { Data = ByteString.CopyFromUtf8(text) });
});
Console.WriteLine("StandIn: Pub/Sub on localhost:8085, Binance time and bot on localhost:8086.");
app.Run();

class Mailbox
{
    public string Topic = "";
    public int AckDeadlineSeconds;
    public readonly ConcurrentQueue<PubsubMessage> Waiting = new();
    public readonly ConcurrentDictionary<string, (PubsubMessage message, DateTime deadline)> Leased = new();
}

class Broker
{
    private readonly ConcurrentDictionary<string, Mailbox> _mailboxes = new();
    private long _lastId;

    public bool Create(string subscription, string topic, int ackDeadlineSeconds)
    {
        return _mailboxes.TryAdd(subscription, new Mailbox
        {
            Topic = topic,
            AckDeadlineSeconds = ackDeadlineSeconds > 0 ? ackDeadlineSeconds : 10
        });
    }

    public bool Delete(string subscription) => _mailboxes.TryRemove(subscription, out _);

    /// <summary>
    /// Copies the message to every subscription of the topic, given in full or by its last part.
    /// </summary>
    public string Publish(string topic, PubsubMessage message)
    {
        message.MessageId = Interlocked.Increment(ref _lastId).ToString();
        Console.WriteLine(topic + ": " + message.Data.ToStringUtf8());
        foreach (var box in _mailboxes.Values.Where(x => x.Topic == topic || x.Topic.EndsWith("/topics/" + topic)))
            box.Waiting.Enqueue(message);
        return message.MessageId;
    }

    /// <summary>
    /// Hands out the waiting messages, with those whose lease has run out, each under a new ack id.
    /// </summary>
    public List<ReceivedMessage> Take(string subscription)
    {
        var box = Find(subscription);
        foreach (var (ackId, lease) in box.Leased)
        {
            if (lease.deadline < DateTime.UtcNow && box.Leased.TryRemove(ackId, out _))
                box.Waiting.Enqueue(lease.message);
        }
        var taken = new List<ReceivedMessage>();
        while (box.Waiting.TryDequeue(out var message))
        {
            var ackId = subscription + "/" + Interlocked.Increment(ref _lastId);
            box.Leased[ackId] = (message, DateTime.UtcNow.AddSeconds(box.AckDeadlineSeconds));
            taken.Add(new ReceivedMessage { AckId = ackId, Message = message });
        }
        return taken;
    }

    public void Acknowledge(string subscription, IEnumerable<string> ackIds)
    {
        var box = Find(subscription);
        foreach (var ackId in ackIds) box.Leased.TryRemove(ackId, out _);
    }

    /// <summary>
    /// A deadline of 0, a nack, puts the message back to be delivered again.
    /// </summary>
    public void ModifyAckDeadline(string subscription, IEnumerable<string> ackIds, int seconds)
    {
        var box = Find(subscription);
        foreach (var ackId in ackIds)
        {
            if (!box.Leased.TryGetValue(ackId, out var lease)) continue;
            if (seconds > 0)
                box.Leased[ackId] = (lease.message, DateTime.UtcNow.AddSeconds(seconds));
            else if (box.Leased.TryRemove(ackId, out _))
                box.Waiting.Enqueue(lease.message);
        }
    }

    private Mailbox Find(string subscription)
    {
        if (_mailboxes.TryGetValue(subscription, out var box)) return box;
        throw new RpcException(new Status(StatusCode.NotFound, "Subscription does not exist: " + subscription));
    }
}

class PublisherService(Broker broker) : Publisher.PublisherBase
{
    public override Task<PublishResponse> Publish(PublishRequest request, ServerCallContext context)
    {
        var response = new PublishResponse();
        foreach (var message in request.Messages)
            response.MessageIds.Add(broker.Publish(request.Topic, message));
        return Task.FromResult(response);
    }
}

class SubscriberService(Broker broker) : Subscriber.SubscriberBase
{
    public override Task<Subscription> CreateSubscription(Subscription request, ServerCallContext context)
    {
        if (!broker.Create(request.Name, request.Topic, request.AckDeadlineSeconds))
            throw new RpcException(new Status(StatusCode.AlreadyExists, "Subscription already exists"));
        return Task.FromResult(request);
    }

    public override Task<Empty> DeleteSubscription(DeleteSubscriptionRequest request, ServerCallContext context)
    {
        if (!broker.Delete(request.Subscription))
            throw new RpcException(new Status(StatusCode.NotFound, "Subscription does not exist"));
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> Acknowledge(AcknowledgeRequest request, ServerCallContext context)
    {
        broker.Acknowledge(request.Subscription, request.AckIds);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> ModifyAckDeadline(ModifyAckDeadlineRequest request, ServerCallContext context)
    {
        broker.ModifyAckDeadline(request.Subscription, request.AckIds, request.AckDeadlineSeconds);
        return Task.FromResult(new Empty());
    }

    public override async Task StreamingPull(IAsyncStreamReader<StreamingPullRequest> requestStream,
        IServerStreamWriter<StreamingPullResponse> responseStream, ServerCallContext context)
    {
        if (!await requestStream.MoveNext()) return;
        var subscription = requestStream.Current.Subscription;
        // The client acks by Acknowledge and ModifyAckDeadline; its later requests only keep the stream.
        var reading = Task.Run(async () =>
        {
            while (await requestStream.MoveNext()) { }
        });
        while (!reading.IsCompleted && !context.CancellationToken.IsCancellationRequested)
        {
            var messages = broker.Take(subscription);
            if (messages.Count > 0)
                await responseStream.WriteAsync(new StreamingPullResponse { ReceivedMessages = { messages } });
            else
                await Task.Delay(100);
        }
    }
}
