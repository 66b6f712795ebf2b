/*
 * Reads worker and packer records from Firestore and writes log extracts to it; Initialize must
 * run first, because every other method uses db. Worker records are StgPool documents keyed by
 * worker id, each holding a nested stg map with Server and Packer entries. A worker's account
 * field names an Account document whose Broker selects the worker type. That type string becomes
 * the prefix of the program ClsMonitor launches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Google.Cloud.Firestore;
using Newtonsoft.Json;
using Google.Type;
using System.Globalization;
using Google.Protobuf.WellKnownTypes;

namespace alneVan {
  public class ClsFirestore {
  
    public FirestoreDb db;

    public void Initialize() {
      db=FirestoreDb.Create(Global.projectId);
    }

    public static T Get<T>(Dictionary<string, Object> dict, string key) {
      // Converts with the invariant culture, so a numeric string parses the same way whatever the
      // machine's locale is.
      return (T)Convert.ChangeType(dict[key], typeof(T), CultureInfo.InvariantCulture); 
    }

    /// <summary>
    /// Finds the server a worker is assigned to by reading StgPool/{workerId}, then stg.Server. It
    /// returns "" when the document is missing or when stg is not a map.
    /// </summary>
    public async Task<string> GetServerId(string workerId) {
      DocumentSnapshot doc=await db.Collection("StgPool").Document(workerId).GetSnapshotAsync();
      if(!doc.Exists) {
        Global.AddInfo("Cannot find stgid "+workerId+" in DB StgPool.");
        return "";
      }
      Dictionary<string, Object> sndic=doc.ToDictionary();
      var stmap=sndic["stg"] as Dictionary<string,object>;
      if(stmap==null) return ""; 
        
      return Get<string>(stmap, "Server");
    }

    public async Task<string> GetPackId(string workerId) {
      DocumentSnapshot doc=await db.Collection("StgPool").Document(workerId).GetSnapshotAsync();
      if(!doc.Exists) {
        Global.AddInfo("Cannot find stgid "+workerId+" in DB StgPool.");
        return "";
      }
      Dictionary<string, Object> sndic=doc.ToDictionary();
      var stmap=sndic["stg"] as Dictionary<string,object>;
      if(stmap==null) return ""; 
      // A missing Packer entry also yields "".
      if(!stmap.ContainsKey("Packer")) return "";
        
      return Get<string>(stmap, "Packer");
    }

    public async Task<string> GetWorkerType(string workerId) {
      try {
        DocumentSnapshot doc=await db.Collection("StgPool").Document(workerId).GetSnapshotAsync();
        // Takes two reads: first the worker's account name, then that account's Broker.
        string userName=Util.FSGetString(doc,"account","");
        if(string.IsNullOrEmpty(userName)) return "";
        doc=await db.Collection("Account").Document(userName).GetSnapshotAsync();

        string broker=Util.FSGetString(doc,"Broker","");
        // Unknown or empty brokers fall back to "galroza"; only a missing account or an exception
        // gives "".
        switch(broker) {
          case "binance":
          case "binance_nb":
          case "testnet":
            return "galroza";
          case "okx":
          case "okx_test":
            return "okx";
          case "ftx":
          case "ftx_binance":
            return "ftx";
          case "hype":
            return "hype";
          default: 
            return "galroza";
        }
      } catch(Exception e) {
        Global.AddInfo("GetWorkerType of "+workerId+" failed. Exception "+e.Message);
        return "";
      }
    }

    /// <summary>
    /// Both filters test nested map fields for equality. The result is the ids of every StgPool
    /// document whose stg.Packer and stg.Server both match.
    /// </summary>
    public async Task<List<string>> GetWorkerIdList(string packerId, string serverId) {
      var pool=db.Collection("StgPool");
      var query=pool.WhereEqualTo("stg.Packer",packerId).WhereEqualTo("stg.Server",serverId);
      QuerySnapshot doc=await query.GetSnapshotAsync();
      return doc.Documents.Select(x => x.Id).ToList();
    }

    public async Task<string> GetWorkerTypeByPacker(string packerId, string serverId) {
      try {
        var wlist=await GetWorkerIdList(packerId,serverId);
        // A packer's type comes from its first returned worker. No workers, or any failure, gives
        // "", which CmdStartPacker reports as a packer it cannot find.
        if(wlist.Count==0) return "";
        else return await GetWorkerType(wlist[0]);
      } catch(Exception e) {
        Global.AddInfo($"GetWorkerType of {packerId}%{serverId} failed. Exception {e.Message}");
        return "";
      }
    }

    public async Task WriteLog(string data) {
      try {
        // SetAsync replaces the single LogData/data document, so each call overwrites the previous
        // extract. The exception is rethrown so that GetLogFile answers nodata.
        DocumentReference docRef=db.Collection("LogData").Document("data");
        var xdata=new Dictionary<string,object>() {
          {"data",data},
        };
        await docRef.SetAsync(xdata);
      } catch(Exception e) {
        Global.AddInfo("WriteLog failed. Exception: "+e.Message);
        throw;
      }
    }

  }
}
