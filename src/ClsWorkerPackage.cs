/*
 * Message shapes serialized with Newtonsoft.Json. ClsSendPackage is the body of this server's
 * "server" status messages. ClsWorkerPackage is the report parsed from "worker" commands, with qe
 * holding the latest quote.
 */
using System;
using Newtonsoft.Json;

namespace alneVan {
  public class ClsSendPackage {
    public string id { get; set;}  // this is server id
    public string timestamp { get; set; }
    public string action { get; set; }
    public string status { get; set; }
    public double value { get; set; }
  }

  public class ClsWorkerPackage {
    public string id { get; set;}  // this is trader id
    public string server { get; set;}  // this is server id
    public string timestamp { get; set; }
    public string action { get; set; }
    public string status { get; set; }
    public decimal position { get; set; }
    public decimal capital { get; set; }
    /// <summary>
    /// qe starts as an empty entry with price 0, which CmdWorker treats as no quote.
    /// </summary>
    public ClsQuoteEntry qe { get; } = new ClsQuoteEntry();

    public class ClsQuoteEntry {
      public DateTime timestamp;
      public string symbol;
      public decimal price=0;
      public decimal price2=0;
    }
  }

}
