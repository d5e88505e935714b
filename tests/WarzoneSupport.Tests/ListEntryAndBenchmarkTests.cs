using System.IO;
using Xunit;

namespace WarzoneSupport.Tests
{
    public class ListEntryAndBenchmarkTests
    {
        [Fact]
        public void ListEntriesShowTheirTextAndAnEmptyLineWhenMissing()
        {
            var optimization = new OptimizationChoice { Definition = new OptimizationDefinition { Name = "Plan de energía", Risk = "bajo" } };
            var root = new ConfigRootChoice { Root = new WarzoneConfigRoot { Label = "Battle.net", Path = "/juegos/players" } };
            Assert.Equal("Plan de energía  ·  Riesgo bajo", optimization.ToString());
            Assert.Equal("Battle.net — /juegos/players", root.ToString());
            Assert.Equal("competitivo", new ProfileChoice { Path = "/perfiles/competitivo.json" }.ToString());
            Assert.Equal("", new OptimizationChoice().ToString());
            Assert.Equal("", new ConfigRootChoice().ToString());
            Assert.Equal("", new ProfileChoice().ToString());
        }

        [Fact]
        public void CaptureEvidenceComesFromTheSummaryAndAMissingScreenshotIsUnavailable()
        {
            string folder = Repo.NewFolder();
            string summaryPath = Path.Combine(folder, "summary.json");
            string minimum = Path.Combine(folder, "min.png");
            File.WriteAllText(summaryPath, "{}");
            File.WriteAllText(minimum, "");
            var evidence = BenchmarkHistory.GetCaptureEvidence(new BenchmarkSummary
            {
                SummaryPath = summaryPath, MinScreenshotPath = minimum, MaxScreenshotPath = Path.Combine(folder, "max.png")
            });
            Assert.Equal(folder, evidence.SessionDirectory);
            Assert.True(evidence.SummaryAvailable);
            Assert.True(evidence.MinimumAvailable);
            Assert.False(evidence.MaximumAvailable);
        }
    }
}
