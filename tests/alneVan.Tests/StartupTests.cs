/*
 * Runs alneVan.dll as a child process through Server.Run and checks how it starts and stops.
 * Without a server id it prints a usage text and exits with 255. With id T2, a Ctrl-C sent during
 * startup is ignored. A second Ctrl-C after startup makes it publish a stop status and delete its
 * subscriptions.
 */
using System.Text.RegularExpressions;
using Google.Cloud.PubSub.V1;
using Grpc.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace alneVan.Tests;

public class StartupTests
{
    [Fact]
    public void NoServerIdPrintsUsageAndExits255()
    {
        using var program = Server.Run("alneVan.dll");
        var output = program.StandardOutput.ReadToEnd();
        program.WaitForExit();

        Assert.Contains("Usage:", output);
        Assert.Equal(255, program.ExitCode);
    }

    [Fact]
    public async Task StartsThenCtrlCSendsStopAndRemovesTheSubscriptions()
    {
        await Server.Ready;
        using var program = Server.Run("alneVan.dll T2");
        string line, output = "";
        // Reading stops at the version line, which stays in line for the regex check below.
        while ((line = await program.StandardOutput.ReadLineAsync()) != null && !line.Contains("version:"))
        {
            output += line + "\n";
            // This first Ctrl-C comes while startup is still under way and must only print "Ignore
            // Ctrl-C pressed.".
            if (line.Contains("Listen to serverQ-server-T2")) CtrlC(program);
        }

        Assert.Contains("Listen to clientQ-server-T2", output);
        Assert.Contains("Ignore Ctrl-C pressed.", output);
        Assert.Matches(new Regex(@"version: v\d\d\.\d\d\.\d\d\.\d{5}$"), line);
        var running = JObject.Parse((await Server.Receive("server {\"id\":\"T2\"")).Substring(7));
        Assert.Equal("running", (string)running["status"]);
        Assert.InRange((double)running["value"], -1, 1);
        Assert.NotNull(await Server.Receive("-T2] Server ("));

        CtrlC(program);
        program.WaitForExit();

        Assert.Contains("\"id\":\"T2\"", await Server.Receive("\"status\":\"stop\""));
        // Deleting clientQ-server-T2 again gives NotFound, which shows that the program already
        // removed it on exit.
        var error = await Assert.ThrowsAsync<RpcException>(() => Server.Admin().DeleteSubscriptionAsync(
            new SubscriptionName(Global.projectId, "clientQ-server-T2")));
        Assert.Equal(StatusCode.NotFound, error.StatusCode);
    }

    private static void CtrlC(System.Diagnostics.Process program) =>
        System.Diagnostics.Process.Start("kill", "-INT " + program.Id).WaitForExit();
}
