/*
 * Sets up this process's identity and logging at startup. GoogleCredential points the Google
 * client libraries at a key file beside the executable. SetIds records the server id, a fresh UUID
 * and the process id, redirects the log4net rolling file to a per-server log, and writes those ids
 * as its first entries.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Security.AccessControl;
using log4net;
using log4net.Config;
using log4net.Appender;

namespace alneVan {
  public class ClsAuth { 
    public string serverId { get; set; }
    public string UUID { get; set; }
    public int processId { get; set; }

    public void GoogleCredential() {
      var credPath=AppDomain.CurrentDomain.BaseDirectory + "galroza-server.json";
      // Google client libraries read GOOGLE_APPLICATION_CREDENTIALS when a client is built, so
      // this must run before any Firestore or Pub/Sub client is created.
      Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS",credPath);
    }

    public void SetIds(string serverId) {
      this.serverId=serverId;
      
      UUID = System.Guid.NewGuid().ToString();
      processId = Process.GetCurrentProcess().Id;

      string logfile = "Log/alneVan-"+serverId+".log";

      // static config directly use this:
      XmlConfigurator.Configure(new FileInfo("log4net.xml"));
      
      // dynamically change configuration:
      var objs=LogManager.GetRepository().GetAppenders();
      // The first appender configured in log4net.xml must be a RollingFileAppender, or this cast
      // throws.
      RollingFileAppender appender = (RollingFileAppender) objs[0];
      
      appender.File = logfile;
      // The changed File only takes effect after ActivateOptions. CmdLogReq reads this same path
      // pattern when it serves server log requests.
      appender.ActivateOptions();

      Global.Log = LogManager.GetLogger("");
      Global.AddInfo("Start log "+logfile);
      Global.AddInfo("serverId: "+this.serverId);
      Global.AddInfo("UUID: "+UUID);
      Global.AddInfo($"ProcessId: {processId}");
    }

  }

}
