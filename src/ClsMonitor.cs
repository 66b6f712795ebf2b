/*
 * Runs the server's control loop and handles incoming commands. loopForever waits, sets
 * Global.systemReady, announces the start, then repeats the status save and worker checks once a
 * minute; commands arriving before systemReady is set are dropped. Commands come in as text from
 * ClsChannel and pass through RunCommand to handlers. These launch packer processes with dotnet,
 * stop workers or packers through the shared state objects, answer log requests through Firestore,
 * and record worker reports in Global.status. Replies go out through one lazily built Pub/Sub
 * publisher, and warnings are also sent to an HTTP endpoint.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using Google.Cloud.PubSub.V1;

using Grpc.Auth;
using Google.Protobuf;
using System.Net.Http;

namespace alneVan {
  public class ClsMonitor {

    public async Task loopForever() {
      // RunCommand drops every command until systemReady is set after this 15-second wait.
      await Task.Delay(15000);
      Global.AddInfo("-----------------------------------------------");
      Global.AddInfo("Server-"+Global.auth.serverId+" is ready. Press Ctrl-C to break.");
      Global.AddInfo("version: "+ Global.GetVersion());
      Global.AddInfo("-----------------------------------------------");

      var branch=Global.GetGitBranchName();
      Global.systemReady=true;

      await SendRunning();
      await SendWarning("Server ("+branch+") is started. Build version="+Global.GetVersion());
      Global.upTime=DateTime.Now;


      // The checks run once a minute at second 2. Suppose the clock reads second 9 after the
      // checks and the 5-second pause: the loop then sleeps 51 seconds to reach second 0, then
      // polls every 999 ms until second 2. If the checks run past a minute boundary, the next run
      // slips to the following minute.
      while(true) {
        int sec=DateTime.Now.Second;
        if(sec==2) {
          await Global.status.UpdateWorkerStatus();
          await Global.status.SaveToDb();

          await Task.Delay(5*1000);
          await Global.workerState.DoCheckWorkers("Worker");
          await Global.packerState.DoCheckWorkers("Packer");
          sec=DateTime.Now.Second;
          await Task.Delay(1000*(60-sec));
        } else {
          await Task.Delay(999);
        }
      }

    }

    /// <summary>
    /// The publisher is built on the first send and then reused. The topic comes from
    /// Global.topicServer at that first build only.
    /// </summary>
    PublisherClient _publisher=null;
    public async Task SendString(string msg) {
      TopicName topicName=TopicName.FromProjectTopic(Global.projectId, Global.topicServer);

      if(_publisher==null) _publisher=await new PublisherClientBuilder{TopicName=topicName,EmulatorDetection=Google.Api.Gax.EmulatorDetection.EmulatorOrProduction}.BuildAsync();
      await _publisher.PublishAsync(msg);
    }

    public async Task Send<T>(string cmd, T data) {
      // A message is the command word, a space, then the JSON of data. This is the form RunCommand
      // splits at its first space.
      string msg=JsonConvert.SerializeObject(data);
      await SendString(cmd+" "+msg);
    }

    public async Task SendRunning() {
      // Each running notice carries a freshly measured clock lag as its value.
      double diff=await ClsBinance.GetServerTimeDiff();
      await SendStatus("notify","running",diff);
    }

    public async Task SendStatus(string action, string status, double diff=0) {
      var pkg=new ClsSendPackage() {
        id=Global.auth.serverId,
        action=action,
        status=status,
        value=diff,
        timestamp=DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff"),
      };
      Global.status.status=status;
      await Send<ClsSendPackage>("server",pkg);
    }

    public async Task SendWarning(string info) {
      Global.AddInfo(info);
      // The text is prefixed with the project and server ids, published as a msg command, and also
      // sent through TeleString.
      string infox=$"[{Global.projectId}-{Global.auth.serverId}] {info}";
      await SendString("msg "+infox);

      await TeleString(infox);
    }


    async Task SendLogData(string result, string wstr) {
      await SendString("logData "+result+" "+wstr);
    }

    public async Task RunCommand(string cmdline) {
      if(!Global.systemReady) {
        Global.AddInfo("Drop "+cmdline);
        return;
      }
      // Splits only at the first space. For example, "start packer-P1%S1" gives cmd[0] "start" and
      // cmd[1] "packer-P1%S1", and JSON after "worker" keeps its spaces.
      string []cmd=cmdline.Split(' ',2);
      switch(cmd[0]) {
        case "start": await CmdStart(cmd[1]); break;
        case "stop": await CmdStop(cmd[1]); break;
        case "logReq": await CmdLogReq(cmd[1]); break;
        case "query": await CmdQuery(cmd[1]); break;
        case "worker": await CmdWorker(cmd[1]); break;
        // These commands are ignored here; server, msg and logData are the prefixes this class
        // publishes itself.
        case "server":
        case "logData":
        case "info":
        case "msg": break;
        default:
          Global.AddInfo("Unknown command: "+cmdline);
          break;
      }
    }

    public async Task CmdStart(string wstr) {
      wstr=wstr.Trim();
      if(wstr.StartsWith("worker-")) {
        await CmdStartWorker(wstr);
      } else if(wstr.StartsWith("packer-")) {
        await CmdStartPacker(wstr);
      }
    }


    /// <summary>
    /// Starts nothing. It only logs and sends a warning that this worker has no packer id.
    /// </summary>
    public async Task CmdStartWorker(string wstr) {
      string workerId=wstr.Substring(7);
      string msg="Packer Id is not set for Worker-"+workerId+".";
      Global.AddInfo(msg);
      await Global.monitor.SendWarning(msg);
      return;
    }
    public async Task CmdStartPacker(string wstr) {
      // Expects "packer-{packerId}%{serverId}". Substring(7) drops "packer-", so "packer-P1%S1"
      // gives P1 and S1. Any other shape, or another server's id, is ignored.
      string []parts=wstr.Substring(7).Split('%');
      if(parts.Length!=2) return;
      string packerId=parts[0];
      string serverId=parts[1];
      if(serverId!=Global.auth.serverId) return;

      var ps=Global.packerState;
      string workerType=await Global.firestore.GetWorkerTypeByPacker(packerId,serverId);
      if(string.IsNullOrEmpty(workerType)) {
        string msg=$"Cannot find the Packer-{packerId}%{serverId}. Failed.";
        Global.AddInfo(msg);
        await Global.monitor.SendWarning(msg);
        return;
      }
      // A packer is marked started only when its process launched, and a packer already marked
      // running is not launched again.
      if(ps.IsRunning(packerId)) {
        string msg=$"Try to start a running Packer-{packerId}%{serverId} again. Failed.";
        Global.AddInfo(msg);
        await Global.monitor.SendWarning(msg);
      } else {
        if(ExecutePacker(workerType,packerId,serverId)) {
          ps.SetStart(packerId);
        }
      }
    }

    /// <summary>
    /// Workers are matched to this server through their Firestore record. Packers are matched by
    /// the server id given in the command itself.
    /// </summary>
    async Task CmdStop(string wstr) {
      wstr=wstr.Trim();
      if(wstr.StartsWith("worker-")) {
        var workerId=wstr.Substring(7);
        string serverId=await Global.firestore.GetServerId(workerId);
        if(serverId!=Global.auth.serverId) return;

        Global.AddInfo("Stopping Worker "+wstr+".");
        await Global.workerState.SetStop(workerId);
      } else if(wstr.StartsWith("packer-")) {
        var subs=wstr.Substring(7).Split('%');
        if(subs.Length!=2) return;
        var packerId=subs[0];
        var serverId=subs[1];
        if(serverId!=Global.auth.serverId) return;
        Global.AddInfo("Stopping Packer "+packerId+".");
        await Global.packerState.SetStop(packerId);
      }
    }

    /// <summary>
    /// Launches "dotnet {type}Worker.dll {id} {server}" without waiting for it to finish.
    /// ArgumentList passes each value as a separate argument, so no quoting is needed. Returning
    /// true only means the process started.
    /// </summary>
    public bool ExecuteWorker(string workerType, string workerId, string serverId) {
      string arg=$"{workerType}Worker.dll {workerId} {serverId}";
      try {
        var startInfo=new ProcessStartInfo("dotnet");
        startInfo.ArgumentList.Add($"{workerType}Worker.dll");
        startInfo.ArgumentList.Add(workerId);
        startInfo.ArgumentList.Add(serverId);
        Global.AddInfo("dotnet "+arg);
        Process proc=Process.Start(startInfo);
        if(proc==null) {
          Global.AddInfo("Can not execute dotnet "+arg+".");
          return false;
        }
        return true;
      } catch(Exception e) {
        Global.AddInfo("Can not execute dotnet "+arg + ". Exception: "+e.Message);
        return false;
      }
    }
    public bool ExecutePacker(string workerType, string packerId, string serverId) {
      string arg=workerType+"Packer.dll " + packerId + " " + serverId;
      try {
        var startInfo=new ProcessStartInfo("dotnet");
        startInfo.ArgumentList.Add(workerType+"Packer.dll");
        startInfo.ArgumentList.Add(packerId);
        startInfo.ArgumentList.Add(serverId);
        Global.AddInfo("dotnet "+arg);
        using Process proc=Process.Start(startInfo);
        if(proc==null) {
          Global.AddInfo("Can not execute dotnet "+arg+".");
          return false;
        }
        return true;
      } catch(Exception e) {
        Global.AddInfo("Can not execute dotnet "+arg + ". Exception: "+e.Message);
        return false;
      }
    }

    async Task CmdLogReq(string wstr) {
      wstr=wstr.Trim();
      // Expects "{worker|server}-{id}-{yyyyMMdd}". An id containing '-' gives more than three
      // tokens, and the request is then ignored. The date is rewritten as yyyy-MM-dd to match the
      // start of log lines.
      var tokens=wstr.Split('-');
      if(tokens.Length!=3) return;
      string serverWorker=tokens[0];
      string id=tokens[1];
      string dstr=tokens[2];  //20220907
      dstr=dstr.Substring(0, 4)+"-"+dstr.Substring(4, 2)+"-"+dstr.Substring(6, 2);

      // Worker logs are served only by the server Firestore assigns the worker to. Server logs are
      // served only by the named server, from the file that SetIds configured.
      if(serverWorker=="worker") {
        string serverId=await Global.firestore.GetServerId(id);
        if(serverId!=Global.auth.serverId) return;
        
        Global.AddInfo("Receieve logReq "+wstr+" command.");
        string logfile = "Log/galrozaWorker-"+id+".log";
        await GetLogFile(wstr,logfile,dstr);
      } else if(tokens[0]=="server") {
        if(id != Global.auth.serverId) return;
        Global.AddInfo("Receieve logReq "+wstr+" command.");
        string logfile = "Log/alneVan-"+id+".log";
        await GetLogFile(wstr,logfile,dstr);
      }
    }

    async Task GetLogFile(string wstr, string logfile, string dstr) {
      if(!File.Exists(logfile)) {
        await Global.monitor.SendLogData("nodata", wstr);
        return;
      }

      try {
        string astr=await File.ReadAllTextAsync(logfile);
        // Keeps only lines that begin with the requested date, joined with <br>. Lines of a
        // multi-line entry that do not start with a date are dropped.
        string [] lines=astr.Split(new string[]{"\r\n","\r","\n"},StringSplitOptions.None);
        StringBuilder sb=new StringBuilder();
        foreach(var line in lines) {
          if(line.StartsWith(dstr)) sb.Append(line+"<br>");
        }
        astr=sb.ToString();

        if(string.IsNullOrEmpty(astr)) {
          await Global.monitor.SendLogData("nodata", wstr);
          return;
        }
        // The extract is written to Firestore first, then a "logData ready" reply tells the
        // requester to read it. A missing file, no matching line, or any failure here answers
        // nodata instead.
        await Global.firestore.WriteLog(astr);
        await Global.monitor.SendLogData("ready",wstr);
        Global.AddInfo("Write logfile "+wstr+" to db");
      } catch(Exception e) {
        Global.AddInfo("Read logfile "+logfile+" failed. Exception: "+e.Message);
        await Global.monitor.SendLogData("nodata", wstr);
      }
    }

    async Task CmdQuery(string param) {
      if(param=="worker" || param=="all") {
        // query will get response by itself        
        Global.status.queryTime=DateTime.Now.ToString(ClsServerStatus.timefmt);
      }

      // A "server" or "all" query is answered with a new running status, which includes a freshly
      // measured clock lag.
      if(param=="server" || param=="all") {
        await SendRunning();
      }
    }

    async Task CmdWorker(string json) {
      var pkg=JsonConvert.DeserializeObject<ClsWorkerPackage>(json);
      // A report that parses to null, has no id, or comes from another server's worker is ignored.
      if(pkg==null || string.IsNullOrEmpty(pkg.id)) return;
      if(pkg.server != Global.auth.serverId) return; // not our worker

      var ss=Global.status;
      ClsWorkerStatus ws;
      // A worker's first report creates its entry in Global.status.workers, and later reports
      // update that entry in place.
      if(ss.workers.ContainsKey(pkg.id)) {
        ws=ss.workers[pkg.id];
      } else {
        ws=new ClsWorkerStatus();
        ws.workerId=pkg.id;
        ss.workers[pkg.id]=ws;
      }
       
      ws.workerId=pkg.id;
      ws.timestamp=DateTime.Now.ToString(ClsServerStatus.timefmt);
      // A null status keeps the previous one, while position and capital are always overwritten.
      // The quote changes only when a non-zero price is reported.
      if(pkg.status!=null)
        ws.status=pkg.status;
      ws.position=pkg.position;
      ws.capital=pkg.capital;
      if(pkg.qe!=null && pkg.qe.price != 0) {
        ws.Quote=pkg.qe.price;
        ws.QTime=pkg.qe.timestamp.ToString(ClsServerStatus.timefmt);
      }
      await Task.Delay(0);
    }

    public async Task TeleString(string info) {
      try {
        // The text is URL-escaped and sent as the say parameter of a GET to {base}/exec. Failures
        // are only logged, so SendWarning never fails because of this call.
        string furl=Environment.GetEnvironmentVariable("TELE_URL")??"https://script.google.com/macros/s/SCRIPT_ID_PLACEHOLDER";
        furl+="/exec?say=";
        furl+=Uri.EscapeDataString(info??"");
        using(HttpClient client = new HttpClient()) {
          HttpResponseMessage result=await client.GetAsync(furl);
          Global.AddInfo($"Send LanleVoBot: {result.StatusCode}");
        }
      } catch(Exception e) {
        Global.AddInfo($"TeleString failed. Exception: "+e.Message);
      }
    }

  }
}
