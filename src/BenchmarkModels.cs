/*
 * Plain data carriers for a benchmark run: progress event arguments that may carry a live metrics
 * sample, the file locations and process of one capture session, and a final summary of
 * frame-rate, frame-time and hardware statistics. Every member is a public settable auto-property
 * with no initializer or validation, so strings, lists and object references start null and
 * numbers start at zero.
 */
using System;
using System.Collections.Generic;

namespace WarzoneSupport
{
    public sealed class BenchmarkProgressEventArgs : EventArgs
    {
        public string State { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Percent is a plain int; nothing here clamps it to the 0 to 100 range.
        /// </summary>
        public int Percent { get; set; }
        public bool IsError { get; set; }
        /// <summary>
        /// Stays null unless a sample is attached, so handlers must check it before reading.
        /// </summary>
        public BenchmarkLiveMetrics Metrics { get; set; }
    }

    /// <summary>
    /// Each reading is nullable, which lets an unavailable value stay null instead of being
    /// mistaken for a real zero.
    /// </summary>
    public sealed class BenchmarkLiveMetrics
    {
        /// <summary>
        /// Nothing here enforces that the stored DateTime has Kind set to UTC.
        /// </summary>
        public DateTime TimestampUtc { get; set; }
        public double ElapsedSeconds { get; set; }
        public double? Fps { get; set; }
        public double? CpuPercent { get; set; }
        public double? RamPercent { get; set; }
        public double? GpuPercent { get; set; }
        public double? GpuTemperature { get; set; }
        public double? VramUsedMb { get; set; }
        public double? VramTotalMb { get; set; }
    }

    /// <summary>
    /// GameProcessId defaults to 0 and every path defaults to null until the session is filled in.
    /// </summary>
    public sealed class BenchmarkSessionInfo
    {
        public string SessionId { get; set; }
        public string SessionDirectory { get; set; }
        public string CsvPath { get; set; }
        public string MetricsPath { get; set; }
        public string PresentMonPath { get; set; }
        public int GameProcessId { get; set; }
        public DateTime StartedUtc { get; set; }
        public string ScreenshotDirectory { get; set; }
    }

    public sealed class BenchmarkSummary
    {
        public int SchemaVersion { get; set; }
        public string SessionId { get; set; }
        public DateTime StartedUtc { get; set; }
        public DateTime FinishedUtc { get; set; }
        public double CaptureDurationSeconds { get; set; }
        public double AnalyzedDurationSeconds { get; set; }
        public int FramesAnalyzed { get; set; }
        public string FrametimeSource { get; set; }
        public string SwapChainAddress { get; set; }

        /// <summary>
        /// Unlike the hardware figures below, these frame statistics are non-nullable, so an unset
        /// value reads as 0 and cannot be told apart from a measured zero.
        /// </summary>
        public double AverageFps { get; set; }
        public double MedianFps { get; set; }
        public double MinFps { get; set; }
        public double MaxFps { get; set; }

    public double FpsWindowSeconds { get; set; }
    public double MinFpsElapsedSeconds { get; set; }
    public double MaxFpsElapsedSeconds { get; set; }

        public double OnePercentLowFps { get; set; }
        public double PointOnePercentLowFps { get; set; }

        public double AverageFrametimeMs { get; set; }
        public double MedianFrametimeMs { get; set; }
        public double P95FrametimeMs { get; set; }
        public double P99FrametimeMs { get; set; }
        public double MaxFrametimeMs { get; set; }
        public double StutterThresholdMs { get; set; }
        public int StutterCount { get; set; }

        public int MetricsSampleCount { get; set; }
        public double? AverageCpuPercent { get; set; }
        public double? PeakCpuPercent { get; set; }
        public double? AverageRamPercent { get; set; }
        public double? PeakRamPercent { get; set; }
        public double? AverageGpuPercent { get; set; }
        public double? PeakGpuPercent { get; set; }
        public double? AverageGpuTemperature { get; set; }
        public double? MaxGpuTemperature { get; set; }
        public double? AverageVramUsedMb { get; set; }
        public double? PeakVramUsedMb { get; set; }
        public double? VramTotalMb { get; set; }

        public string CsvPath { get; set; }
        public string MetricsPath { get; set; }
        public string SummaryPath { get; set; }
        public string MinScreenshotPath { get; set; }
        public string MaxScreenshotPath { get; set; }
        public bool ScreenshotsCaptured { get; set; }
        public string ScreenshotWarning { get; set; }
        public string PresentMonVersion { get; set; }
        /// <summary>
        /// Warnings has no initializer, so code adding to it must first assign a list.
        /// </summary>
        public List<string> Warnings { get; set; }
    }
}
