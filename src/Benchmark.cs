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

    internal sealed class ComparisonState
    {
        public string BaselineSummaryPath { get; set; }
        public string FinalSummaryPath { get; set; }
    }
}
