using System.Collections.Concurrent;
using System.Diagnostics;
using Google.Api.Gax;
using Google.Cloud.PubSub.V1;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace alneVan.Tests;

/// <summary>
/// Starts the server in this process once, as Program.Main does but without its 15 s wait, against
/// the stand-ins that "bash stubs/start.sh test" runs, and keeps what it sends on serverQ.
/// </summary>
public static class Server
{
    public const string Id = "T1";
    public static readonly ConcurrentQueue<string> Sent = new();
    public static readonly Task Ready = Start();
    private static PublisherClient _clientQ;

    public static string Today => DateTime.Now.ToString("yyyyMMdd");

    private static async Task Start()
    {
        foreach (var folder in new[] { "Firestore", "Quotes", "Log" })
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Global.GetProjectId();
        Global.auth.SetIds(Id);
        Global.firestore.Initialize();
        Document("StgPool/s1", "{\"account\":\"alice\",\"stg\":{\"Packer\":\"p1\",\"Server\":\"T1\"}}");
        Document("StgPool/s2", "{\"account\":\"bob\",\"stg\":{\"Packer\":\"p2\",\"Server\":\"T1\"}}");
        Document("Account/alice", "{\"Broker\":\"okx\"}");
        Document("Account/bob", "{\"Broker\":\"binance\"}");

        var subscription = new SubscriptionName(Global.projectId, "serverQ-test");
        await Admin().CreateSubscriptionAsync(subscription,
            TopicName.FromProjectTopic(Global.projectId, Global.topicServer), null, 10);
        var subscriber = await new SubscriberClientBuilder
            { SubscriptionName = subscription, EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.BuildAsync();
        _ = subscriber.StartAsync((message, _) =>
        {
            Sent.Enqueue(message.Data.ToStringUtf8());
            return Task.FromResult(SubscriberClient.Reply.Ack);
        });
        _clientQ = await new PublisherClientBuilder
        {
            TopicName = TopicName.FromProjectTopic(Global.projectId, Global.topicClient),
            EmulatorDetection = EmulatorDetection.EmulatorOrProduction
        }.BuildAsync();

        await Global.channel.Listen(Global.topicClient);
        await Global.channel.Listen(Global.topicServer);
        Global.systemReady = true;
    }

    public static SubscriberServiceApiClient Admin() => new SubscriberServiceApiClientBuilder
        { EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.Build();

    public static void Document(string path, string json)
    {
        var file = Path.Combine("Firestore", Global.projectId, path + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, json);
    }

    /// <summary>
    /// Sends a command on clientQ, as the dashboard does.
    /// </summary>
    public static Task Command(string text) => _clientQ.PublishAsync(text);

    /// <summary>
    /// Waits up to 20 s for a message on serverQ that holds the text.
    /// </summary>
    public static async Task<string> Receive(string text)
    {
        for (int i = 0; i < 200; i++)
        {
            var found = Sent.FirstOrDefault(x => x.Contains(text));
            if (found != null) return found;
            await Task.Delay(100);
        }
        return null;
    }

    /// <summary>
    /// Runs "dotnet DLL ARGS" in the output folder with SIGINT at its default, so that it can be
    /// sent as Ctrl-C.
    /// </summary>
    public static Process Run(string arguments)
    {
        return Process.Start(new ProcessStartInfo("env", "--default-signal=INT dotnet " + arguments)
            { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory });
    }

    public static void Kill(string cmdline) => Process.Start("pkill", ["-f", cmdline]).WaitForExit();

    /// <summary>
    /// 0 when a process runs with the command line, as pgrep -f gives.
    /// </summary>
    public static int Find(string cmdline)
    {
        using var pgrep = Process.Start("pgrep", ["-f", cmdline]);
        pgrep.WaitForExit();
        return pgrep.ExitCode;
    }
}
