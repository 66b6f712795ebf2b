/*
 * Measures how far the local clock is from the exchange's server clock, using the server time
 * fetched over HTTP, then stores the lag in the shared status and logs it.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;

namespace alneVan {
  public class ClsBinance {
  
    public static async Task<double> GetServerTimeDiff() {
      double diff=0;
      string furl=(Environment.GetEnvironmentVariable("BINANCE_URL")??"https://fapi.binance.com")+"/fapi/v1/time";
      using(HttpClient client = new HttpClient()) {
        string rstr=await client.GetStringAsync(furl);
        if(string.IsNullOrEmpty(rstr)) return diff;
        var now=DateTime.Now;

        //{"serverTime":1664593097969}
        JObject jx=JObject.Parse(rstr);
        if(jx.ContainsKey("serverTime")) {
          long ts=jx["serverTime"]?.Value<long>()??0;
          var epoch = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc);
          DateTime xtime=epoch.AddSeconds(ts/1000.0).ToLocalTime();
          // serverTime is in epoch milliseconds, and diff is local now minus server time. For
          // example, local 12:00:01.5 against server 12:00:00.0 gives 1.5, so the value is
          // positive when the local clock is ahead. now is read after the response arrives, so
          // request latency is part of the value.
          diff=(now-xtime).TotalSeconds;
        }
      }
      Global.status.timelag=diff;
      Global.AddInfo($"Server timelag = {diff} seconds");
      return diff;
    }
  }
}
