using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The tests change the process's PATH, working directory and portal identity, so they run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WarzoneSupport.Tests
{
    internal static class Repo
    {
        /// <summary>
        /// The stubs/ folder of this checkout, found upwards from the test assembly.
        /// </summary>
        public static string Stubs
        {
            get
            {
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
                return Path.Combine(folder, "stubs");
            }
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "wzs-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Waits up to ten seconds for a condition that another thread or process makes true.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            Stopwatch timer = Stopwatch.StartNew();
            while (!condition())
            {
                if (timer.ElapsedMilliseconds > 10000) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
