/*
 * Holds the process-wide singletons and settings that the server shares, plus helpers for startup,
 * version text and logging. AddInfo sends each message it is given to the console and, once Log is
 * set, to log4net. Error logs the message, runs Program.ProgramExit, then terminates with code -1.
 */
using System.Text.Json;
using System.Diagnostics;
using log4net;

namespace alneVan
{
    public class Global
    {
        public static readonly ClsAuth auth = new ClsAuth();
        public static readonly ClsChannel channel = new ClsChannel();
        public static readonly ClsFirestore firestore = new ClsFirestore();
        public static readonly ClsMonitor monitor = new ClsMonitor();

        public static readonly ClsServerStatus status = new ClsServerStatus();
        public static readonly ClsWorkerState workerState = new ClsWorkerState(false);
        /// <summary>
        /// The two trackers differ only in ispacker, which selects the restart command form used by
        /// DoCheckWorkers.
        /// </summary>
        public static readonly ClsWorkerState packerState = new ClsWorkerState(true);

        public const bool KEEP_CHANNEL = false;
        public const string topicServer = "serverQ";
        public const string topicClient = "clientQ";
        /// <summary>
        /// This value stays only when the credentials file has no project_id; otherwise
        /// GetProjectId overwrites it.
        /// </summary>
        public static string projectId = "your-project-id";

        public static readonly List<string> subscriptionIds = new List<string>();
        public static bool systemReady = false;
        public static DateTime upTime = DateTime.MinValue;
        public static ILog Log = null;

        // read google project-id
        public static void GetProjectId()
        {
            var filePath = "galroza-server.json";
            // A missing file throws here, and Program.Main catches and logs the exception.
            var text = File.ReadAllText(filePath);

            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.TryGetProperty("project_id",
                                    out JsonElement prop))
            {
                projectId = prop.GetString();
                AddInfo("Project ID: " + projectId);
            }
            else
            {
                AddInfo("Project ID not found.");
            }
        }

        // project version
        internal static string GetVersion()
        {
            var version = typeof(Program).Assembly.GetName().Version;
            DateTime dt;

            // Convert the build and revision numbers to a date and time.
            dt = new DateTime(2000, 1, 1).Add(
                new TimeSpan(TimeSpan.TicksPerDay * version.Build));

            // The build number is counted as days after the base date, giving the yy.MM.dd part.
            // The revision is padded to five digits, so Revision 42 gives the suffix ".00042".
            return string.Format("v{0:yy.MM.dd}.{1:00000}",
                dt, version.Revision);
        }

        internal static string GetGitBranchName()
        {
            var folderPath = AppDomain.CurrentDomain.BaseDirectory;

            // the startup info for run git command
            var startInfo = new ProcessStartInfo
            {
                WorkingDirectory = folderPath,
                FileName = "git",
                Arguments = "rev-parse --abbrev-ref HEAD",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // Runs git in the application's base directory and returns the first output line,
            // which is null if git prints nothing. Process.Start throws when git cannot be
            // started.
            using (var process = Process.Start(startInfo))
            {
                // read command output
                string branch = process.StandardOutput.ReadLine();
                process.WaitForExit();
                return branch;
            }
        }

        public static void AddInfo(string msg)
        {
            // The server id is right-aligned to three characters, so id "7" prints as "[server-
            // 7]".
            Console.WriteLine("[server-{0,3}] {1:HH:mm:ss} {2}",
                auth.serverId, DateTime.Now, msg);

            if (Log != null)
                Log.Info(msg);
        }

        public static void Error(string fmt, params object[] args)
        {
            string msg = string.Format(fmt, args);
            Console.WriteLine("Error: " + msg);
            if (Log != null)
                Log.Info(msg);

            Program.ProgramExit(-1);
            // Environment.Exit ends the process at once, so ProgramExit's one-second delayed exit
            // does not get to run on this path.
            Environment.Exit(-1);
        }

        internal static void Assert(bool flag, string msg)
        {
            if (!flag) Error(msg);
        }
    }
}
