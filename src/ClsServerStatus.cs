/*
 * Keeps this server's view of its workers and publishes it as one Firestore document.
 * UpdateWorkerStatus reads each .quote JSON file in the Quotes folder and passes it to
 * UpdateWorkerQuote. UpdateWorkerQuote ignores packages for other servers, deletes files older
 * than an hour, and merges the rest into the workers map keyed by worker id. SaveToDb stamps the
 * time and server id, turns this object and each worker into dictionaries, and writes them under
 * Status, using the server id as the document id.
 */
using Google.Cloud.Firestore;
using Newtonsoft.Json;

namespace alneVan;

public class ClsServerStatus
{
    /// <summary>
    /// Shared format for the timestamps this class writes, including quote times and the stored
    /// uptime.
    /// </summary>
    public const string timefmt = "yyyy/MM/dd HH:mm:ss";

    public string serverId;
    public string status;
    public string timestamp;
    public string queryTime;
    public double timelag;

    public Dictionary<string, ClsWorkerStatus> workers;
    
    public ClsServerStatus()
    {
        workers = new Dictionary<string, ClsWorkerStatus>();
        
        // session status
        status = "running";
    }

    // update worker status
    public async Task UpdateWorkerStatus()
    {
        if (!Directory.Exists("Quotes")) return;

        // get latest worker package
        var names = Directory.GetFiles("Quotes");
        var jstr = "";
        foreach (var fname in names)
        {
            // Other files in the folder are ignored. If one file fails to read or parse, the
            // failure is logged and the scan moves on to the next file.
            if (Path.GetExtension(fname) != ".quote") continue;
            try
            {
                using (FileStream stream = new FileStream(
                           fname, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (StreamReader sr = new StreamReader(stream))
                    jstr = await sr.ReadToEndAsync();

                UpdateWorkerQuote(fname, jstr);
            }
            catch (Exception e)
            {
                Global.AddInfo("Load quote " + fname + " failed. Exception: " + e.Message);
            }
        }
    }

    // refresh worker quote of JSON is updated
    private void UpdateWorkerQuote(string fname, string json)
    {
        var package = JsonConvert.DeserializeObject<ClsWorkerPackage>(json);
        if (package == null || string.IsNullOrEmpty(package.id)) return;
        if (package.server != Global.auth.serverId) return;

        // A timestamp that DateTime cannot parse throws here, and UpdateWorkerStatus catches and
        // logs it. Files more than an hour old are removed, so later scans do not read them again.
        var tm = DateTime.Parse(package.timestamp);
        if(DateTime.Now - tm > TimeSpan.FromHours(1))
        {
            // delete old json file
            File.Delete(fname);
            return;
        }

        ClsWorkerStatus ws;
        bool save = true;

        if (workers.ContainsKey(package.id))
        {
            ws = workers[package.id];
            // Order is decided by string comparison, so a package only counts as newer when both
            // timestamps use the same fixed-width layout, such as timefmt. An equal timestamp
            // still overwrites.
            save = string.Compare(package.timestamp, ws.timestamp) >= 0;
        }
        else
        {
            ws = new ClsWorkerStatus();
            ws.workerId = package.id;
            workers[package.id] = ws;
        }

        if (save)
        {
            if (package.status != null)
              ws.status = package.status;

            ws.timestamp = package.timestamp;
            ws.position = package.position;            
            ws.capital = package.capital;
        }

        // Quotes are taken from any package with a nonzero price, even when its status fields were
        // skipped as older.
        if (package.qe != null && package.qe.price != 0)
        {
            ws.Quote = package.qe.price;
            ws.Quote2 = package.qe.price2;
            ws.QTime = package.qe.timestamp.ToString(timefmt);
        }
    }

    public async Task SaveToDb()
    {
        try
        {
            timestamp = DateTime.Now.ToString(timefmt);
            serverId = Global.auth.serverId;

            // Round-tripping through JSON turns the public fields into a dictionary that SetAsync
            // accepts. The workers entry is then replaced with one nested dictionary per worker,
            // keyed by workerId.
            var jstr = JsonConvert.SerializeObject(this);
            var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(jstr);
            var wobj = new Dictionary<string, object>();
            foreach(var wrk in workers.Values)
            {
                var jx = JsonConvert.SerializeObject(wrk);
                wobj[wrk.workerId] = 
                    JsonConvert.DeserializeObject<Dictionary<string, object>>(jx);                
            }

            data["workers"] = wobj;
            data["upTime"] = Global.upTime.ToString(timefmt);

            var db = Global.firestore.db;
            var docId = Global.auth.serverId;
            var doc = db.Collection("Status").Document(docId);

            // SetAsync replaces the whole document, so workers that are not in the map disappear
            // from the stored status.
            await doc.SetAsync(data);
        }
        catch (Exception e)
        {
            Global.AddInfo("SaveToDb failed. Exception: " + e.Message);
        }
    }
}
