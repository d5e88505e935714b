using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace WarzoneSupport.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void DiagnoseMeasuresThisMachinesOwnNetworkAndReportsProgress()
        {
            // tests/run sets both inside the network namespace it makes, where the router is our
            // own test host and the public probe is this machine.
            string gateway = Environment.GetEnvironmentVariable("NETNS_GATEWAY");
            Assert.True(gateway != null && Environment.GetEnvironmentVariable("WARZONE_PUBLIC_PROBE") == "127.0.0.1", "Run through tests/run.");
            var progress = new List<string>();

            NetworkDiagnosticResult result = NetworkDiagnostics.Diagnose(progress.Add);

            Assert.Equal(6, progress.Count);
            Assert.Equal("Diagnóstico de red terminado; no se cambió ninguna configuración.", progress.Last());
            string adapter = result.ActiveAdapter.Name;
            Assert.Equal(new[] { gateway }, result.ActiveAdapter.Gateways);
            Assert.True(result.Mtu.Available);
            Assert.Equal(int.Parse(File.ReadAllText("/sys/class/net/" + adapter + "/mtu").Trim()), result.Mtu.NetshMtu);
            Assert.Equal(gateway, result.GatewayPing.Target);
            Assert.True(result.GatewayPing.SamplesReceived > 0);
            Assert.Equal("127.0.0.1", result.InternetPing.Target);
            Assert.Equal(new[] { "www.callofduty.com", "support.activision.com", "www.microsoft.com" }, result.DnsTests.Select(item => item.HostName));
            Assert.Contains(result.Recommendations, item => item.Code == "preserve_network_defaults");
            Assert.Contains(result.Recommendations, item => item.Code == "router_queue_note");
            string worst = new[] { "critical", "warning" }.FirstOrDefault(severity => result.Recommendations.Any(item => item.Severity == severity)) ?? "ok";
            Assert.Equal(worst, result.Status);
            Assert.False(result.ChangesMade);
        }

        [Fact]
        public void DiagnoseRefusesOutOfRangeArgumentsBeforeMeasuring()
        {
            var progress = new List<string>();
            Assert.Throws<ArgumentOutOfRangeException>(() => NetworkDiagnostics.Diagnose(2, 900, progress.Add));
            Assert.Throws<ArgumentOutOfRangeException>(() => NetworkDiagnostics.Diagnose(10, 5001, progress.Add));
            Assert.Empty(progress);
        }

        [Fact]
        public void DnsRepairIsVerifiedOnlyWhenIpconfigAnswers()
        {
            NetworkRepairResult repaired = NetworkDiagnostics.RepairFlushDns();
            Assert.True(repaired.Success);
            Assert.True(repaired.Verified);
            Assert.Equal(0, repaired.CommandExitCode);
            Assert.Equal(0, repaired.VerificationExitCode);
            Assert.Contains("Successfully flushed the DNS Resolver Cache.", repaired.CommandOutput);

            string path = Environment.GetEnvironmentVariable("PATH");
            NetworkRepairResult failed;
            try
            {
                Environment.SetEnvironmentVariable("PATH", Repo.NewFolder());
                failed = NetworkDiagnostics.FlushDnsCache();
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            Assert.False(failed.Success);
            Assert.False(failed.Verified);
            Assert.Null(failed.CommandExitCode);
            Assert.False(string.IsNullOrEmpty(failed.Error));
            Assert.Equal("No se pudo verificar por completo la reparación de DNS.", failed.Message);
        }
    }
}
