using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace WarzoneSupport.Tests
{
    public class MachineTests
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        private static LiveMetrics SampleFrom(string folder)
        {
            // The nvidia-smi location is looked up once per process; it is cleared so that each
            // sample looks again from its own working directory.
            FieldInfo cached = typeof(MetricsMonitor).GetField("NvidiaSmi", BindingFlags.NonPublic | BindingFlags.Static);
            string previous = Environment.CurrentDirectory;
            try
            {
                cached.SetValue(null, null);
                Environment.CurrentDirectory = folder;
                return MetricsMonitor.SampleNow();
            }
            finally
            {
                Environment.CurrentDirectory = previous;
                cached.SetValue(null, null);
                MetricsMonitor.Dispose();
            }
        }

        [Fact]
        public void SampleNowReadsCpuRamAndTheGpuWhereItIsFound()
        {
            LiveMetrics withGpu = SampleFrom(Repo.Stubs);
            LiveMetrics withoutGpu = SampleFrom(Repo.NewFolder());

            Assert.InRange(withGpu.CpuPercent.Value, 0, 100);
            Assert.InRange(withGpu.RamPercent.Value, 1, 100);
            Assert.Equal(37, withGpu.GpuPercent);
            Assert.Equal(61, withGpu.GpuTemperature);
            Assert.Equal(2048, withGpu.VramUsedMb);
            Assert.Equal(8192, withGpu.VramTotalMb);
            Assert.Equal(1710, withGpu.GpuClockMhz);
            Assert.Equal("P2", withGpu.GpuState);
            Assert.Null(withoutGpu.GpuPercent);
            Assert.Null(withoutGpu.VramTotalMb);
            Assert.Null(withoutGpu.GpuState);
        }

        [Fact]
        public void FindWarzoneExeFollowsTheUninstallEntries()
        {
            Assert.Equal("", GameLocator.FindWarzoneExe());
            string folder = Repo.NewFolder();
            File.WriteAllText(Path.Combine(folder, "cod.exe"), "");
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (var entry = root.CreateSubKey(UninstallKey + @"\WarzoneSupportTest"))
                {
                    entry.SetValue("DisplayName", "Call of Duty®");
                    entry.SetValue("InstallLocation", folder);
                }
                try { Assert.Equal(Path.Combine(folder, "cod.exe"), GameLocator.FindWarzoneExe()); }
                finally { root.DeleteSubKeyTree(UninstallKey + @"\WarzoneSupportTest"); }
            }
        }

        [Fact]
        public void IsWarzoneRunningWhileAProcessNamedCodRuns()
        {
            Assert.False(GameLocator.IsWarzoneRunning());
            string cod = Path.Combine(Repo.NewFolder(), "cod");
            File.Copy("/bin/sleep", cod);
            using (Process game = Process.Start("/bin/chmod", "+x " + cod)) game.WaitForExit();
            using (Process game = Process.Start(cod, "30"))
            {
                try { Assert.True(Repo.WaitFor(GameLocator.IsWarzoneRunning)); }
                finally { game.Kill(); }
            }
        }

        [Fact]
        public void OpenGpuPanelStartsTheVendorsPanel()
        {
            string log = Path.Combine(Repo.NewFolder(), "opened.log");
            Environment.SetEnvironmentVariable("STUB_LOG", log);
            try
            {
                GameLocator.OpenGpuPanel("NVIDIA");
                Assert.True(Repo.WaitFor(() => File.Exists(log)));
            }
            finally { Environment.SetEnvironmentVariable("STUB_LOG", null); }
        }
    }
}
