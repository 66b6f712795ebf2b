/*
 * Checks state-keeping parts of the server in process against the Firestore files that Server
 * seeds. These cover the worker type and server id read from StgPool and Account, and the status
 * pass that reads Quotes files into the Status document. They also cover the packer and worker
 * checks, which start missing packers and report unknown workers.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace alneVan.Tests;

public class StateTests
{
    [Fact]
    public async Task WorkerTypeOfAPackerFollowsItsAccountsBroker()
    {
        await Server.Ready;
        // p1 belongs to alice, whose broker is okx, so "okx" is expected; bob trades on binance,
        // yet p2 gives "galroza"; asking for p1 on T9 gives an empty string.
        Assert.Equal("okx", await Global.firestore.GetWorkerTypeByPacker("p1", "T1"));
        Assert.Equal("galroza", await Global.firestore.GetWorkerTypeByPacker("p2", "T1"));
        Assert.Equal("", await Global.firestore.GetWorkerTypeByPacker("p1", "T9"));
        Assert.Equal("T1", await Global.firestore.GetServerId("s1"));
        Assert.Equal("", await Global.firestore.GetServerId("none"));
    }

    [Fact]
    public async Task StatusPassReadsQuotesAndSavesTheStatusDocument()
    {
        await Server.Ready;
        Directory.CreateDirectory("Quotes");
        // Builds a quote file in ClsServerStatus.timefmt; price2 is expected to show up as Quote2
        // in the status document.
        string Quote(string id, DateTime time) => "{\"id\":\"" + id + "\",\"server\":\"T1\",\"timestamp\":\""
            + time.ToString(ClsServerStatus.timefmt) + "\",\"position\":3,\"qe\":{\"price\":7.5,\"price2\":7.6}}";
        File.WriteAllText("Quotes/w5.quote", Quote("w5", DateTime.Now));
        // w6 is two hours old, so the status pass deletes its file and leaves it out of the saved
        // workers.
        File.WriteAllText("Quotes/w6.quote", Quote("w6", DateTime.Now.AddHours(-2)));

        await Global.status.UpdateWorkerStatus();
        await Global.status.SaveToDb();

        Assert.False(File.Exists("Quotes/w6.quote"));
        var status = JObject.Parse(File.ReadAllText($"Firestore/{Global.projectId}/Status/T1.json"));
        Assert.Equal(3m, (decimal)status["workers"]["w5"]["position"]);
        Assert.Equal(7.6m, (decimal)status["workers"]["w5"]["Quote2"]);
        Assert.Null(status["workers"]["w6"]);
        Assert.Equal("T1", (string)status["serverId"]);
        Assert.Equal(Global.upTime.ToString(ClsServerStatus.timefmt), (string)status["upTime"]);
    }

    [Fact]
    public async Task TenthCheckCountsTheStartedPackerRestartsAMissingOneAndReportsAZombieWorker()
    {
        await Server.Ready;
        foreach (var name in new[] { "testWorker", "okxPacker" })
        {
            File.Copy("galrozaPacker.dll", name + ".dll", true);
            File.Copy("galrozaPacker.runtimeconfig.json", name + ".runtimeconfig.json", true);
        }
        try
        {
            // p1's worker trades on okx, so its packer is okxPacker.dll.
            await Global.monitor.RunCommand("start packer-p1%T1");
            // p2 is marked as started two minutes ago but has no process, so the checks must
            // restart it and move its startTime later.
            Global.packerState.SetStart("p2");
            var missingSince = Global.packerState.Find(x => x.workerId == "p2").startTime = DateTime.Now.AddMinutes(-2);
            // zw1 is started without SetStart, so workerState does not know it and the scan must
            // report it as a zombie; zw2 is registered first.
            Assert.True(Global.monitor.ExecuteWorker("test", "zw1", "T1"));
            Global.workerState.SetStart("zw2");
            Assert.True(Global.monitor.ExecuteWorker("test", "zw2", "T1"));
            await Task.Delay(1000);
            // Over ten check rounds p1 must not count as running before a check; it counts as
            // running only after the tenth.
            for (int i = 0; i < 10; i++)
            {
                Assert.False(Global.packerState.IsRunning("p1"));
                await Global.packerState.DoCheckWorkers("Packer");
                await Global.workerState.DoCheckWorkers("Worker");
            }

            Assert.True(Global.packerState.IsRunning("p1"));
            // pgrep exits with 0 when a matching process runs.
            Assert.Equal(0, Server.Find("okxPacker.dll p1 T1"));
            // The status pass of the next minutes keeps what the scan counted.
            Directory.CreateDirectory("Quotes");
            await Global.status.UpdateWorkerStatus();
            Assert.True(Global.workerState.IsRunning("zw2"));
            Assert.NotNull(await Server.Receive("** Worker-zw1 is a zombie process."));
            Assert.NotNull(await Server.Receive("** Restart Packer-p2."));
            Assert.True(Global.packerState.Find(x => x.workerId == "p2").startTime > missingSince);
            await Global.monitor.RunCommand("start packer-p1%T1");
            Assert.NotNull(await Server.Receive("Try to start a running Packer-p1%T1 again. Failed."));
            await Global.monitor.RunCommand("stop packer-p1%T1");
            Assert.False(Global.packerState.IsRunning("p1"));
        }
        finally
        {
            // The patterns match every packer and test worker started here, so they are stopped
            // even when an assertion fails.
            Server.Kill("Packer.dll p[12] T1");
            Server.Kill("testWorker.dll zw[12] T1");
        }
    }
}
