using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace WarzoneSupport
{
    /// <summary>
    /// The program's per-user data folder, its JSON serializer and its log.
    /// </summary>
    internal static class Data
    {
        private static readonly object LogSync = new object();

        /// <summary>
        /// Folder under LocalApplicationData, created on every read when it is missing.
        /// </summary>
        public static string Root
        {
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelmeZa");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// A new serializer on each read, so report threads never share one instance.
        /// </summary>
        public static JavaScriptSerializer Json
        {
            get { return new JavaScriptSerializer(); }
        }

        public static void SaveJson(string path, object value)
        {
            File.WriteAllText(path, Json.Serialize(value), Encoding.UTF8);
        }

        /// <summary>
        /// Appends one timestamped line to the log under Root. Logging never throws.
        /// </summary>
        public static void Log(string area, string message)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + area + "] " + message + Environment.NewLine;
                lock (LogSync) File.AppendAllText(Path.Combine(Root, "client.log"), line, Encoding.UTF8);
            }
            catch { }
        }
    }

    internal sealed class RunResult
    {
        public bool Success;
        public string Output;
    }

    internal static class ProcessUtil
    {
        /// <summary>
        /// Runs one program without a shell or window and returns its standard output. Success
        /// only when it exited by itself with code 0; at the timeout it is killed.
        /// </summary>
        public static RunResult Run(string fileName, string arguments, int timeoutMilliseconds)
        {
            var command = NetworkDiagnostics.RunFixedCommand(fileName, arguments, timeoutMilliseconds);
            return new RunResult
            {
                Success = command.Started && !command.TimedOut && command.ExitCode == 0,
                Output = command.StandardOutput ?? ""
            };
        }
    }
}
