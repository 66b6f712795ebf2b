using System.Threading.Tasks;

namespace alneVan
{
    /// <summary>
    /// Program enter point.
    /// </summary>
    public class Program
    {
        private static void Usage()
        {
            Global.AddInfo("Usage:");
            Global.AddInfo("  alneVan.exe serverId");
            Environment.Exit(-1);
        }

        public static async Task Main(string[] args)
        {
            try
            {
                // set the use control-C event
                Console.CancelKeyPress += Console_CancelKeyPress;

                // get commad line variables
                if (args.Length != 1) Usage();

                // read google project-id
                Global.GetProjectId();

                // setup Google Auth            
                Global.auth.GoogleCredential();
                // Ids must be set before Firestore and the channels start, since both depend on
                // auth.
                Global.auth.SetIds(args[0]);

                // init server input channel
                Global.firestore.Initialize();

                // start subscribe pub-sub queue
                await Global.channel.Listen(Global.topicClient);
                await Global.channel.Listen(Global.topicServer);

                await Global.monitor.loopForever();
            }
            catch (Exception e)
            {
                Global.AddInfo("Exception: " + e.Message);
                Environment.ExitCode = -1;
            }
        }

        /// <summary>
        /// ctrl-c to exit progrma.
        /// </summary>
        private static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            // Ctrl-C before the system is ready is cancelled, so start-up cannot be cut halfway.
            if (Global.systemReady)
            {
                // exit2
                Global.AddInfo("Ctrl-C is pressed.");
                ProgramExit(0);
            }
            else
            {
                //cancel ctrl-c
                e.Cancel = true;

                Global.AddInfo("Ignore Ctrl-C pressed.");
            }
        }

        public static void ProgramExit(int code)
        {
            // notofy worker service is stopped
            Global.monitor.SendStatus("notify", "stop", 0).Wait();
            Global.AddInfo("Stop Server.");
            if (!Global.KEEP_CHANNEL) Global.channel.RemoveSubscription().Wait();

            // delay exit for one second
            _ = DelayExit(code);
        }

        public static async Task DelayExit(int code)
        {
            await Task.Delay(1000);
            Environment.Exit(code);
        }
    }
}
