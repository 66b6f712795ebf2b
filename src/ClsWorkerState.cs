/*
 * Tracks the expected state of each worker or packer process and checks it against the dotnet
 * processes actually running. Callers record intent with SetStart and SetStop. On every tenth
 * call, and only where /proc exists, DoCheckWorkers zeroes each entry's count, reads each dotnet
 * command line, and counts matches by worker id through AddWorker. It then compares each count
 * with the recorded status: healthy states are logged, problems are sent as warnings through
 * Global.monitor, and missing entries that should run are restarted. IsRunning reads the counts
 * left by the latest scan.
 */
using System.Diagnostics;

namespace alneVan;

public enum enumWStatus
{
    Running,
    Stop
}

/// <summary>
/// Flat snapshot of one worker, merged from its quote packages and written out by
/// ClsServerStatus.SaveToDb.
/// </summary>
public class ClsWorkerStatus
{    
    // worker status
    public string workerId;
    public string status;
    public string timestamp;
    public decimal position;
    public decimal capital;
    public decimal Quote;
    public decimal Quote2;
    public string QTime;
}

public class ClsWorkerEntry
{
    // worker status
    public string workerId = "";
    public enumWStatus status = enumWStatus.Stop;
    public DateTime startTime;
    public DateTime stopTime;

    // check worker existing
    public int count = 0;
}

public class ClsWorkerState : List<ClsWorkerEntry>
{
    /// <summary>
    /// Chooses which command form is used to restart a missing process.
    /// </summary>
    public bool ispacker {get; private set;}

    public ClsWorkerState(bool ps)
    {
        ispacker = ps;
    }

    public void SetStart(string wid)
    {
        // Entries are matched by workerId, so calling this again for a known id only resets it to
        // Running with a fresh startTime.
        var we = Find(x => x.workerId == wid);
        if (we == null)
        {
            we = new ClsWorkerEntry();
            we.workerId = wid;
            Add(we);
        }

        we.status = enumWStatus.Running;
        we.startTime = DateTime.Now;
    }

    public bool IsRunning(string wid)
    {
        var we = Find(x => x.workerId == wid);
        if (we == null)
        {
            return false;
        }

        if (we.status != enumWStatus.Running) return false;
        // Needs at least one process counted by a scan, so right after SetStart this returns false
        // until a later check has found the process.
        if (we.count < 1) return false;

        return true;
    }

    public async Task SetStop(string wid)
    {
        var we = Find(x => x.workerId == wid);
        if (we == null)
        {
            await Global.monitor.SendWarning(
                "** Try to stop Worker-" + wid + ", but it doesn't exist.");
            return;
        }

        we.status = enumWStatus.Stop;
        we.stopTime = DateTime.Now;
    }

    public async Task AddWorker(string wid)
    {
        var we = Find(x => x.workerId == wid);
        if (we == null)
        {
            // Only ids registered through SetStart are counted; a process with any other id is
            // reported as a warning instead.
            await Global.monitor.SendWarning(
                "** Worker-" + wid + " is a zombie process.");
            return;
        }

        we.count++;
    }

    public void CheckPrepare()
    {
        ForEach(x => x.count = 0);
    }

    private int _checkCount = 0;
    /// <summary>
    /// With an interval of 10 the counter runs 1, 2, …, 9, 0, so only every tenth call performs a
    /// scan.
    /// </summary>
    private int _countInterval = 10;

    public async Task DoCheckWorkers(string worker)
    {
        try
        {
            _checkCount = (_checkCount + 1) % _countInterval;
            if (_checkCount != 0) return;
            if (!Directory.Exists("/proc")) return;

            Global.AddInfo("Start DoCheck" + worker + "s ...");

            CheckPrepare();

            Process[] processCollection = Process.GetProcesses();
            foreach (Process p in processCollection)
            {
                // A process that exits mid-scan, or whose details cannot be read, is skipped
                // without affecting the others.
                try
                {
                    if (p.ProcessName == "dotnet")
                    {
                        // Linux
                        {
                            string cmdfile = $"/proc/{p.Id}/cmdline";
                            if (File.Exists(cmdfile))
                            {
                                string cmdline = File.ReadAllText(cmdfile);
                                // cmdline holds NUL-separated arguments. For example,
                                // "dotnet\0dir/Name.dll\0abc\0" splits into dotnet, dir/Name.dll,
                                // abc and an empty tail. The dll must end with the worker name
                                // plus ".dll", and the next argument is taken as the worker id.
                                string[] args = cmdline.Split('\0');

                                if (args.Length < 3)
                                {
                                    continue;
                                }

                                string dllname = args[1];
                                string workerId = args[2];

                                if (!dllname.EndsWith(worker + ".dll"))
                                    continue;

                                await AddWorker(workerId);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Skip
                }
            }

            foreach (var we in this)
            {
                // With exactly one process, a Running entry is healthy. A stopped entry gets 60
                // seconds after stopTime for its process to go away before it is reported as a
                // zombie.
                if (we.count == 1)
                {
                    if (we.status == enumWStatus.Running)
                    {
                        Global.AddInfo($"   {worker}-{we.workerId} is running.");
                    }
                    else if (we.status == enumWStatus.Stop)
                    {
                        if(DateTime.Now - we.stopTime < TimeSpan.FromSeconds(60))
                        {
                            Global.AddInfo($"   {worker}-{we.workerId} waits to stop.");
                        }
                        else
                        {
                            await Global.monitor.SendWarning(
                                $"** {worker}-{we.workerId} is a zombie process.");
                        }
                    }
                }
                else if (we.count == 0)
                {
                    // With no process, a stopped entry is fine. A Running entry gets 60 seconds
                    // from startTime before a warning and a restart command are sent.
                    if (we.status == enumWStatus.Stop)
                    {
                        // no worker, it stopped.
                    }
                    else if (we.status == enumWStatus.Running)
                    {
                        if (DateTime.Now - we.startTime < TimeSpan.FromSeconds(60))
                        {
                            Global.AddInfo($"   {worker}-{we.workerId} waits to start.");
                        }
                        else
                        {
                            await Global.monitor.SendWarning(
                                $"** {worker}-{we.workerId} should run but not.");                            

                            // A worker's entry stays Running with its old startTime, so it is
                            // tried again on each check while it is still missing; a packer's
                            // start gives it a new startTime.
                            await Global.monitor.CmdStart(ispacker
                                ? "packer-" + we.workerId + "%" + Global.auth.serverId
                                : "worker-" + we.workerId);

                            await Global.monitor.SendWarning(
                                $"** Restart {worker}-{we.workerId}.");
                        }
                    }
                }
                else
                {
                    // Two or more processes carry this id. Only a warning is sent; nothing is
                    // restarted or stopped.
                    if (we.status == enumWStatus.Stop)
                    {
                        await Global.monitor.SendWarning(
                            $"** {worker}-{we.workerId} should stop but it is still running.");
                    }
                    else
                    {
                        await Global.monitor.SendWarning(
                            $"** {worker}-{we.workerId} double running with {we.count} processes.");
                    }                        
                }
            }
        }
        catch (Exception e)
        {
            // A failure outside the per-process loop ends this check and is only logged. Because
            // the counter has already advanced, the next scan comes ten calls later.
            Global.AddInfo("DoCheckWorkers failed. Exception: $" + e.Message);
        }
    }
}
