using System.IO;

namespace WarzoneSupport
{
    public sealed class BenchmarkComparison
    {
        public BenchmarkSummary Before { get; set; }
        public BenchmarkSummary After { get; set; }
        public double AverageFpsChange { get; set; }
        public double AverageFpsChangePercent { get; set; }
        public double OnePercentLowChange { get; set; }
        public double OnePercentLowChangePercent { get; set; }
        public double P99FrametimeChangePercent { get; set; }
        public string Verdict { get; set; }
        public string Explanation { get; set; }
        /// <summary>
        /// This flags a comparison as preliminary rather than final; how it is set is decided by
        /// whoever fills it in.
        /// </summary>
        public bool IsPreliminary { get; set; }
    }

    /// <summary>
    /// Rutas de las capturas locales de una medición. Cualquiera de ellas
    /// puede faltar; la disponibilidad se comprueba en el disco.
    /// </summary>
    public sealed class BenchmarkCaptureEvidence
    {
        public string SessionDirectory { get; set; }
        public string MinimumPath { get; set; }
        public string MaximumPath { get; set; }
        public string SummaryPath { get; set; }
        /// <summary>
        /// These are checked against the disk on every read, so values can change between calls.
        /// Any I/O error counts as a missing file.
        /// </summary>
        public bool MinimumAvailable { get { return IsExistingFile(MinimumPath); } }
        public bool MaximumAvailable { get { return IsExistingFile(MaximumPath); } }
        public bool SummaryAvailable { get { return IsExistingFile(SummaryPath); } }

        private static bool IsExistingFile(string path)
        {
            try { return !string.IsNullOrWhiteSpace(path) && File.Exists(path); }
            catch { return false; }
        }
    }

    public static class BenchmarkHistory
    {
        /// <summary>
        /// The capture paths of one measurement, as its summary names them; whether each file
        /// still exists is read from the disk by the evidence itself.
        /// </summary>
        public static BenchmarkCaptureEvidence GetCaptureEvidence(BenchmarkSummary summary)
        {
            return new BenchmarkCaptureEvidence
            {
                SummaryPath = summary.SummaryPath,
                MinimumPath = summary.MinScreenshotPath,
                MaximumPath = summary.MaxScreenshotPath,
                SessionDirectory = string.IsNullOrWhiteSpace(summary.SummaryPath) ? "" : Path.GetDirectoryName(summary.SummaryPath)
            };
        }
    }

    internal sealed class ComparisonState
    {
        public string BaselineSummaryPath { get; set; }
        public string FinalSummaryPath { get; set; }
    }
}
