using System.Collections.Generic;

namespace WarzoneSupport
{
    public sealed class HardwareSnapshot
    {
        public string Windows { get; set; }
        public string Cpu { get; set; }
        public int PhysicalCores { get; set; }
        public int LogicalCores { get; set; }
        public double MemoryGb { get; set; }
        public bool IsLaptop { get; set; }
        public bool IsAdmin { get; set; }
        /// <summary>
        /// Empty when the game was not found, as GameLocator.FindWarzoneExe returns it.
        /// </summary>
        public string GamePath { get; set; }
        public List<GpuDevice> Gpus { get; set; }

        public HardwareSnapshot()
        {
            Gpus = new List<GpuDevice>();
        }
    }

    public sealed class GpuDevice
    {
        public string Name { get; set; }
        /// <summary>
        /// "NVIDIA", "AMD" or "Intel" when recognised, as GameLocator.OpenGpuPanel expects.
        /// </summary>
        public string Vendor { get; set; }
        public string DriverVersion { get; set; }
        public string DisplayMode { get; set; }
        public int RefreshRate { get; set; }
    }

    /// <summary>
    /// One sample of MetricsMonitor. A null reading means no value for it, not zero.
    /// </summary>
    internal sealed class LiveMetrics
    {
        public double? CpuPercent { get; set; }
        public double? RamPercent { get; set; }
        public double? GpuPercent { get; set; }
        public double? GpuTemperature { get; set; }
        public double? VramUsedMb { get; set; }
        public double? VramTotalMb { get; set; }
        public double? GpuClockMhz { get; set; }
        public string GpuState { get; set; }
    }
}
