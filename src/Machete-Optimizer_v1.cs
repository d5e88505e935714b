/*
 * Samples live CPU, RAM and GPU load for display, finds the game executable, opens a
 * graphics-vendor control panel, and draws one reading as a dial. SampleNow reads CPU and memory
 * first, then asks nvidia-smi for GPU figures and falls back to summing per-process 3D engine
 * counters when that tool is absent or its output is unusable. All counter state is static, is
 * built lazily on first use, and is guarded by one lock that SampleNow and Dispose share.
 * MetricGauge repaints whenever SetMetric or a property changes, and the three Choice classes
 * supply display text for their wrapped objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WarzoneSupport
{
    internal static class MetricsMonitor
    {
        /// <summary>
        /// Sequential layout mirrors the native MEMORYSTATUSEX record so the call can fill it in
        /// place; Length must hold the struct size before the call, which SampleNow sets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MemoryStatusEx
        {
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }

        /// <summary>
        /// Fills the struct passed by reference and returns false on failure, in which case
        /// RamPercent is left unset.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Auto)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

        /// <summary>
        /// Serializes SampleNow and Dispose so the counter fields below are never built, read and
        /// released at the same time.
        /// </summary>
        private static readonly object Sync = new object();
        private static PerformanceCounter CpuCounter;
        private static List<PerformanceCounter> GpuCounters;
        /// <summary>
        /// True once GPU enumeration has been attempted, whether or not it found any counters.
        /// </summary>
        private static bool GpuCountersReady;
        /// <summary>
        /// Null means not searched yet; an empty string means searched and not found, and that
        /// result is cached too.
        /// </summary>
        private static string NvidiaSmi;

        private static void EnsureCpu()
        {
            // A null counter means an earlier creation failed or never ran, so creation is tried
            // again on each sample.
            if (CpuCounter != null) return;
            try
            {
                CpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
                // The first read of a rate counter has no earlier sample to compare with, so it is
                // taken and discarded here.
                CpuCounter.NextValue();
            }
            catch { CpuCounter = null; }
        }

        private static void EnsureGpuCounters()
        {
            if (GpuCountersReady) return;
            // Set before the work so a failed enumeration is not retried on every sample; only
            // Dispose or a failed read of the built counters resets it.
            GpuCountersReady = true;
            GpuCounters = new List<PerformanceCounter>();
            try
            {
                var cat = new PerformanceCounterCategory("GPU Engine");
                foreach (string name in cat.GetInstanceNames())
                {
                    // Keeps only instances whose name contains engtype_3D, so copy and video
                    // engines are not added into the load.
                    if (name.IndexOf("engtype_3D", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Each counter is added before it is primed, so a priming failure still leaves
                    // it in the list for the catch to dispose.
                    var c = new PerformanceCounter("GPU Engine", "Utilization Percentage", name, true);
                    // Primes each counter so the first real sample is not zero; a failure on any
                    // instance disposes and clears the whole list and leaves GPU load on the
                    // fallback path empty.
                    GpuCounters.Add(c);
                    c.NextValue();
                }
            }
            catch
            {
                foreach (var counter in GpuCounters) { try { counter.Dispose(); } catch { } }
                GpuCounters.Clear();
            }
        }

        private static string LocateNvidiaSmi()
        {
            if (NvidiaSmi != null) return NvidiaSmi;
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string[] candidates = new string[] {
                Path.Combine(windows, "System32", "nvidia-smi.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation", "NVSMI", "nvidia-smi.exe")
            };
            // System32 is checked before the Program Files location; if neither exists, the empty
            // string stops later samples from checking the disk again.
            NvidiaSmi = candidates.FirstOrDefault(File.Exists) ?? "";
            return NvidiaSmi;
        }

        /// <summary>
        /// Uses the invariant culture, so "45.5" parses the same under any locale; null, blank or
        /// non-numeric text gives null instead of zero.
        /// </summary>
        private static double? ParseNumber(string value)
        {
            double parsed;
            if (double.TryParse((value ?? "").Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out parsed)) return parsed;
            return null;
        }

        public static LiveMetrics SampleNow()
        {
            lock (Sync)
            {
                var metrics = new LiveMetrics();
                EnsureCpu();
                // The reading is clamped to 0..100, so a momentary 103.2 is stored as 100.
                try { if (CpuCounter != null) metrics.CpuPercent = Math.Max(0, Math.Min(100, CpuCounter.NextValue())); } catch { }
                try
                {
                    var status = new MemoryStatusEx();
                    status.Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx));
                    // MemoryLoad is the percent of physical memory in use, so it is stored without
                    // conversion.
                    if (GlobalMemoryStatusEx(ref status))
                        metrics.RamPercent = status.MemoryLoad;
                }
                catch { }
                string smi = LocateNvidiaSmi();
                if (!string.IsNullOrEmpty(smi))
                {
                    // The query order fixes the field positions read below: load, temperature,
                    // VRAM used, VRAM total, graphics clock, performance state.
                    RunResult gpu = ProcessUtil.Run(smi, "--query-gpu=utilization.gpu,temperature.gpu,memory.used,memory.total,clocks.gr,pstate --format=csv,noheader,nounits", 6000);
                    if (gpu.Success && !string.IsNullOrWhiteSpace(gpu.Output))
                    {
                        // Only the first non-empty line is read, so with several GPUs the first
                        // one listed is reported.
                        string first = gpu.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                        if (first != null)
                        {
                            string[] fields = first.Split(',');
                            // At least five fields are required; pstate is optional. A line "37,
                            // 62, 2048, 8192, 1530, P2" gives 37 %, 62 degrees, 2048 of 8192 MB,
                            // 1530 MHz and state "P2".
                            if (fields.Length >= 5)
                            {
                                metrics.GpuPercent = ParseNumber(fields[0]);
                                metrics.GpuTemperature = ParseNumber(fields[1]);
                                metrics.VramUsedMb = ParseNumber(fields[2]);
                                metrics.VramTotalMb = ParseNumber(fields[3]);
                                metrics.GpuClockMhz = ParseNumber(fields[4]);
                                if (fields.Length >= 6) metrics.GpuState = fields[5].Trim();
                                // Returning here skips the counter fallback, so the GPU counters
                                // are never built while nvidia-smi keeps answering.
                                return metrics;
                            }
                        }
                    }
                }
                // Reached when nvidia-smi is missing, fails, returns nothing, or returns fewer
                // than five fields.
                EnsureGpuCounters();
                try
                {
                    if (GpuCounters != null && GpuCounters.Count > 0)
                    {
                        double total = 0;
                        // Per-process loads are summed with negatives treated as zero, then
                        // capped: 40 + 35 + 30 = 105 is reported as 100.
                        foreach (var counter in GpuCounters) total += Math.Max(0, counter.NextValue());
                        metrics.GpuPercent = Math.Min(100, total);
                    }
                }
                catch
                {
                    // A counter whose process has exited throws on every read, so the list is
                    // released and enumerated again on the next sample.
                    foreach (var counter in GpuCounters) { try { counter.Dispose(); } catch { } }
                    GpuCounters = null;
                    GpuCountersReady = false;
                }
                return metrics;
            }
        }

        /// <summary>
        /// Resets every field to its unbuilt state, so a later SampleNow recreates the counters
        /// lazily instead of using disposed ones.
        /// </summary>
        public static void Dispose()
        {
            lock (Sync)
            {
                try { if (CpuCounter != null) CpuCounter.Dispose(); } catch { }
                if (GpuCounters != null) foreach (var counter in GpuCounters) { try { counter.Dispose(); } catch { } }
                CpuCounter = null;
                GpuCounters = null;
                GpuCountersReady = false;
            }
        }
    }

    internal static class GameLocator
    {
        /// <summary>
        /// Tries the fixed paths first, then the 64-bit and 32-bit uninstall registry views. The
        /// first entry whose DisplayName contains "Call of Duty" and whose InstallLocation holds
        /// cod.exe at one of three relative paths wins. Returns an empty string when nothing is
        /// found.
        /// </summary>
        public static string FindWarzoneExe()
        {
            string[] fixedPaths = new string[] {
                @"D:\Games\Call of Duty\_retail_\cod.exe",
                @"C:\Program Files (x86)\Call of Duty\_retail_\cod.exe",
                @"C:\Program Files (x86)\Steam\steamapps\common\Call of Duty\_retail_\cod.exe",
                @"C:\Program Files (x86)\Steam\steamapps\common\Call of Duty HQ\cod.exe"
            };
            foreach (string p in fixedPaths) if (File.Exists(p)) return p;

            RegistryView[] views = new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (RegistryView view in views)
            {
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (uninstall == null) continue;
                        foreach (string sub in uninstall.GetSubKeyNames())
                        using (var key = uninstall.OpenSubKey(sub))
                        {
                            string displayName = Convert.ToString(key.GetValue("DisplayName", ""));
                            if (displayName.IndexOf("Call of Duty", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            string location = Convert.ToString(key.GetValue("InstallLocation", ""));
                            string[] relatives = new[] { "cod.exe", @"_retail_\cod.exe", @"Call of Duty\_retail_\cod.exe" };
                            foreach (string rel in relatives)
                            {
                                string candidate = Path.Combine(location, rel);
                                if (File.Exists(candidate)) return candidate;
                            }
                        }
                    }
                }
                catch { }
            }
            return "";
        }

        public static bool IsWarzoneRunning()
        {
            try
            {
                // Matches by process name without the extension, so any running process named cod
                // counts.
                return Process.GetProcessesByName("cod").Length > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// AMD launches Radeon Software only if its file exists, otherwise it falls through to
        /// nvcplui.exe. Intel opens a protocol URI. Any other vendor, null included, opens
        /// nvcplui.exe. If a launch throws, the Windows advanced graphics settings page is opened
        /// instead.
        /// </summary>
        public static void OpenGpuPanel(string vendor)
        {
            try
            {
                if (string.Equals(vendor, "AMD", StringComparison.OrdinalIgnoreCase))
                {
                    string candidate = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        @"AMD\CNext\CNext\RadeonSoftware.exe");
                    if (File.Exists(candidate)) { Process.Start(candidate); return; }
                }
                if (string.Equals(vendor, "Intel", StringComparison.OrdinalIgnoreCase))
                {
                    Process.Start("intelgraphicssoftware:");
                    return;
                }
                Process.Start("nvcplui.exe");
            }
            catch
            {
                try { Process.Start("ms-settings:display-advancedgraphics"); } catch { }
            }
        }
    }

    internal sealed class MetricGauge : Control
    {
        private static readonly Color Card = Color.FromArgb(13, 15, 14);
        private static readonly Color Border = Color.FromArgb(43, 48, 44);
        private static readonly Color Muted = Color.FromArgb(140, 146, 141);
        private static readonly Color Accent = Color.FromArgb(91, 213, 28);
        private double? value;
        private double scaleMaximum = 100;
        private string caption = "MÉTRICA";
        private string unit = "%";
        private string detail = "SIN DATOS";

        public MetricGauge()
        {
            // Owner-drawn and double-buffered, and repainted on every resize because the dial size
            // and text positions depend on Height and Width.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Card;
            ForeColor = Color.White;
            MinimumSize = new Size(150, 135);
        }

        public string Caption { get { return caption; } set { caption = value ?? ""; Invalidate(); } }
        public string Unit { get { return unit; } set { unit = value ?? ""; Invalidate(); } }
        /// <summary>
        /// A floor of 1 keeps the sweep division in OnPaint from dividing by zero or a negative
        /// value.
        /// </summary>
        public double ScaleMaximum { get { return scaleMaximum; } set { scaleMaximum = Math.Max(1, value); Invalidate(); } }
        /// <summary>
        /// A blank status is replaced by "MEDIDO" when a value is present and by "SIN DATOS" when
        /// it is null.
        /// </summary>
        public void SetMetric(double? measured, string status) { value = measured; detail = string.IsNullOrWhiteSpace(status) ? (measured.HasValue ? "MEDIDO" : "SIN DATOS") : status; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel is taken off each dimension so the border drawn by DrawRectangle stays
            // inside the client area.
            Rectangle r = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
            using (var back = new SolidBrush(Card)) g.FillRectangle(back, r);
            using (var pen = new Pen(Border)) g.DrawRectangle(pen, r);
            using (var titleFont = new Font("Segoe UI Semibold", 10, FontStyle.Bold))
            using (var titleBrush = new SolidBrush(Color.FromArgb(205, 210, 206))) g.DrawString(caption, titleFont, titleBrush, 16, 13);
            // Dial diameter is Height minus 64, clamped to 64..88; the minimum height of 135 gives
            // 71.
            int dial = Math.Min(88, Math.Max(64, Height - 64));
            Rectangle arc = new Rectangle((Width - dial) / 2, 38, dial, dial);
            using (var background = new Pen(Color.FromArgb(45, 49, 46), 7))
            { background.StartCap = LineCap.Round; background.EndCap = LineCap.Round; g.DrawArc(background, arc, 135, 270); }
            if (value.HasValue)
            {
                // The value is clamped to 0..ScaleMaximum before scaling, so 60 on a scale of 100
                // sweeps 162 degrees.
                float sweep = (float)(270 * Math.Max(0, Math.Min(scaleMaximum, value.Value)) / scaleMaximum);
                using (var active = new Pen(Accent, 7)) { active.StartCap = LineCap.Round; active.EndCap = LineCap.Round; g.DrawArc(active, arc, 135, sweep); }
            }
            // Percent units show no decimals, other units show one, and a missing value shows
            // "N/D".
            string number = value.HasValue ? value.Value.ToString(unit == "%" ? "0" : "0.0", System.Globalization.CultureInfo.CurrentCulture) : "N/D";
            // FPS readings are also shown as whole numbers.
            string main = value.HasValue && unit == "FPS" ? value.Value.ToString("0", System.Globalization.CultureInfo.CurrentCulture) : number;
            using (var valueFont = new Font("Segoe UI Semibold", value.HasValue ? 20 : 15, FontStyle.Bold))
            using (var valueBrush = new SolidBrush(Color.White))
            {
                SizeF size = g.MeasureString(main, valueFont);
                g.DrawString(main, valueFont, valueBrush, arc.Left + (arc.Width - size.Width) / 2f, arc.Top + (arc.Height - size.Height) / 2f - 2);
            }
            // The unit label is drawn only when there is a value, so "N/D" appears without a unit.
            if (value.HasValue)
            using (var unitFont = new Font("Segoe UI", 8, FontStyle.Bold))
            using (var unitBrush = new SolidBrush(Muted))
            {
                SizeF size = g.MeasureString(unit, unitFont);
                g.DrawString(unit, unitFont, unitBrush, arc.Left + (arc.Width - size.Width) / 2f, arc.Bottom - 13);
            }
            using (var statusFont = new Font("Segoe UI", 8, FontStyle.Bold))
            using (var statusBrush = new SolidBrush(value.HasValue ? Accent : Muted))
            {
                string text = detail.ToUpperInvariant();
                SizeF size = g.MeasureString(text, statusFont);
                // The status text is centered but never starts closer than 8 pixels to the left
                // edge, and it sits 22 pixels above the bottom.
                g.DrawString(text, statusFont, statusBrush, Math.Max(8, (Width - size.Width) / 2f), Height - 22);
            }
        }
    }

    internal sealed class OptimizationChoice
    {
        public OptimizationDefinition Definition;
        /// <summary>
        /// Display text is the name and risk level, or an empty string when no definition is set.
        /// </summary>
        public override string ToString() { return Definition == null ? "" : (Definition.Name + "  ·  Riesgo " + Definition.Risk); }
    }

    internal sealed class ConfigRootChoice
    {
        public WarzoneConfigRoot Root;
        /// <summary>
        /// Display text is the root's label and path, or an empty string when no root is set.
        /// </summary>
        public override string ToString() { return Root == null ? "" : (Root.Label + " — " + Root.Path); }
    }

    internal sealed class ProfileChoice
    {
        public string Path;
        /// <summary>
        /// Shows only the file name without its extension; a null Path gives an empty string.
        /// </summary>
        public override string ToString() { return System.IO.Path.GetFileNameWithoutExtension(Path ?? ""); }
    }
}
