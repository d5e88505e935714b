using System;
using System.Management;
using System.Security.Principal;

namespace WarzoneSupport
{
    /// <summary>
    /// Builds the one HardwareSnapshot of this PC. Each source that fails (WMI does under Mono) is
    /// skipped and leaves its fields empty, the way MetricsMonitor treats its sources.
    /// </summary>
    internal static class HardwareInspector
    {
        public static HardwareSnapshot Capture()
        {
            var snapshot = new HardwareSnapshot();
            snapshot.Windows = Environment.OSVersion.VersionString;
            snapshot.LogicalCores = Environment.ProcessorCount;
            try { snapshot.IsAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); } catch { }
            snapshot.GamePath = GameLocator.FindWarzoneExe();
            Query("SELECT Caption, Version FROM Win32_OperatingSystem", row => snapshot.Windows = row["Caption"] + " " + row["Version"]);
            Query("SELECT Name, NumberOfCores FROM Win32_Processor", row =>
            {
                snapshot.Cpu = Convert.ToString(row["Name"]).Trim();
                snapshot.PhysicalCores += Convert.ToInt32(row["NumberOfCores"]);
            });
            Query("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem", row => snapshot.MemoryGb = Math.Round(Convert.ToDouble(row["TotalPhysicalMemory"]) / 1073741824.0, 1));
            // A battery is taken as the sign of a laptop.
            Query("SELECT Name FROM Win32_Battery", row => snapshot.IsLaptop = true);
            Query("SELECT Name, AdapterCompatibility, DriverVersion, VideoModeDescription, CurrentRefreshRate FROM Win32_VideoController", row =>
                snapshot.Gpus.Add(new GpuDevice
                {
                    Name = Convert.ToString(row["Name"]),
                    Vendor = VendorOf(row["AdapterCompatibility"] + " " + row["Name"]),
                    DriverVersion = Convert.ToString(row["DriverVersion"]),
                    DisplayMode = Convert.ToString(row["VideoModeDescription"]),
                    RefreshRate = Convert.ToInt32(row["CurrentRefreshRate"])
                }));
            return snapshot;
        }

        private static void Query(string wql, Action<ManagementBaseObject> read)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(wql))
                using (var rows = searcher.Get())
                    foreach (ManagementBaseObject row in rows) using (row) read(row);
            }
            catch { }
        }

        private static string VendorOf(string text)
        {
            if (text.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0) return "NVIDIA";
            if (text.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("Advanced Micro", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0) return "AMD";
            if (text.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0) return "Intel";
            return text.Trim();
        }
    }
}
