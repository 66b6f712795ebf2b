/*
 * Drives the shared in-process server with commands, either published on clientQ as the dashboard
 * does or passed straight to Global.monitor.RunCommand, and checks the effects in the replies
 * collected from serverQ, the log file, the Firestore JSON files and Global state. Every test
 * first awaits Server.Ready. All tests share one server and one Sent queue, so a test either
 * clears Sent or looks for a reply text that only its own command produces.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace alneVan.Tests;

public class CommandTests
{
    [Fact]
    public async Task QueryServerOnClientQIsAnsweredOnceWithTheTimeLag()
    {
        await Server.Ready;
        // Sent is cleared so that Assert.Single counts only replies to this command, and the 2 s
        // wait below gives a second delivery of it time to show up.
        Server.Sent.Clear();
        await Server.Command("query server");

        // Substring(7) drops the "server " prefix, leaving the JSON status object.
        var status = JObject.Parse((await Server.Receive("server {\"id\":\"T1\"")).Substring(7));
        Assert.Equal("running", (string)status["status"]);
        Assert.InRange((double)status["value"], -1, 1);
        await Task.Delay(2000);
        Assert.Single(Server.Sent, x => x.StartsWith("server "));
    }

    [Fact]
    public async Task ACommandThatFailsOnClientQIsLoggedOnceAndNotDeliveredAgain()
    {
        await Server.Ready;
        await Server.Command("logReq server-T1-2022");
        // The 3 s wait gives a failed command that is delivered again time to be logged a second
        // time.
        await Task.Delay(3000);

        var log = File.ReadAllText($"Log/alneVan-{Server.Id}.log");
        Assert.Single(log.Split('\n'), x => x.Contains("Command logReq server-T1-2022 failed."));
    }

    [Fact]
    public async Task WorkerPackageOnClientQUpdatesOnlyThisServersWorker()
    {
        await Server.Ready;
        // w8 belongs to server T9, so this server must ignore it; w7 belongs to T1.
        await Server.Command("worker {\"id\":\"w8\",\"server\":\"T9\",\"position\":1}");
        await Server.Command("worker {\"id\":\"w7\",\"server\":\"T1\",\"position\":2.5,\"capital\":100,"
            + "\"qe\":{\"price\":9.5,\"timestamp\":\"2026-12-01T10:00:00\"}}");

        // Polls for up to 100 × 100 ms for w7, then waits another half second before checking that
        // w8 was not added.
        for (int i = 0; i < 100 && !Global.status.workers.ContainsKey("w7"); i++) await Task.Delay(100);
        await Task.Delay(500);
        var worker = Global.status.workers["w7"];
        Assert.Equal(2.5m, worker.position);
        Assert.Equal(100m, worker.capital);
        Assert.Equal(9.5m, worker.Quote);
        // The ISO timestamp of the quote is expected back as "yyyy/MM/dd HH:mm:ss".
        Assert.Equal("2026/12/01 10:00:00", worker.QTime);
        Assert.False(Global.status.workers.ContainsKey("w8"));
    }

    [Fact]
    public async Task LogRequestWritesThatDaysLinesOrSaysNoData()
    {
        await Server.Ready;
        // These calls skip Pub/Sub, but the replies still go out on serverQ, where Receive finds
        // them.
        await Global.monitor.RunCommand($"logReq server-T1-{Server.Today}");
        await Global.monitor.RunCommand("logReq server-T1-20000101");
        await Global.monitor.RunCommand($"logReq worker-s1-{Server.Today}");

        Assert.NotNull(await Server.Receive($"logData ready server-T1-{Server.Today}"));
        var data = File.ReadAllText($"Firestore/{Global.projectId}/LogData/data.json");
        // The stored log data keeps the day's lines, each starting with its date and joined with
        // "<br>".
        Assert.Contains(DateTime.Now.ToString("yyyy-MM-dd") + " ", data);
        Assert.Contains("serverId: T1<br>", data);
        Assert.NotNull(await Server.Receive("logData nodata server-T1-20000101"));
        // Worker s1 has written no log lines, so even today's date gives nodata.
        Assert.NotNull(await Server.Receive($"logData nodata worker-s1-{Server.Today}"));
    }

    [Fact]
    public async Task StartAndStopOfUnknownIdsWarn()
    {
        await Server.Ready;
        await Global.monitor.RunCommand("start packer-nopk%T1");
        await Global.monitor.RunCommand("start worker-w3");
        await Global.monitor.RunCommand("stop packer-nopk%T1");
        await Global.monitor.RunCommand("stop worker-s2");

        Assert.NotNull(await Server.Receive($"msg [{Global.projectId}-T1] Cannot find the Packer-nopk%T1. Failed."));
        Assert.NotNull(await Server.Receive("msg [galroza-local-T1] Packer Id is not set for Worker-w3."));
        Assert.NotNull(await Server.Receive("] ** Try to stop Worker-nopk, but it doesn't exist."));
        Assert.NotNull(await Server.Receive("] ** Try to stop Worker-s2, but it doesn't exist."));
    }

    [Fact]
    public async Task OtherVerbsAndCommandsBeforeReadyChangeNothing()
    {
        await Server.Ready;
        Global.status.queryTime = null;
        // While systemReady is false, "query worker" must leave queryTime null; the flag is set
        // back before the assertion so later commands run normally.
        Global.systemReady = false;
        await Global.monitor.RunCommand("query worker");
        Global.systemReady = true;
        Assert.Null(Global.status.queryTime);

        // A server package with no id, an unknown verb and a start for a packer on server T9 are
        // each expected to change nothing.
        foreach (var command in new[] { "server {}", "unknown x", "start packer-p1%T9" })
            await Global.monitor.RunCommand(command);
        Assert.Null(Global.status.queryTime);
        Assert.DoesNotContain(Global.packerState, x => x.workerId == "p1" && x.status == enumWStatus.Running);

        // Once the system is ready, the same query sets queryTime.
        await Global.monitor.RunCommand("query worker");
        Assert.NotNull(Global.status.queryTime);
    }
}
