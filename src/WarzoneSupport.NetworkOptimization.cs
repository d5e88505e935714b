/*
 * Plain data classes that hold the results of a network diagnostic and of a network repair run,
 * with no behavior beyond their constructors. NetworkDiagnosticResult gathers the other types: one
 * adapter snapshot, an MTU probe, two ping statistics and lists of DNS probes, candidate
 * processes, recommendations and warnings. Constructors that have them set every list to empty, so
 * callers can add items without null checks. Scalar and string properties keep their defaults
 * (null, zero or false) until assigned.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace WarzoneSupport
{
    /// <summary>
    /// Describes one adapter; the constructor sets the four address and server lists to empty,
    /// while Id, Name and the other strings stay null until set.
    /// </summary>
    public sealed class NetworkAdapterSnapshot
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string InterfaceType { get; set; }
        public string OperationalStatus { get; set; }
        public double LinkSpeedMbps { get; set; }
        public bool HasDefaultGateway { get; set; }
        public bool DhcpEnabled { get; set; }
        public List<string> IPv4Addresses { get; set; }
        public List<string> IPv6Addresses { get; set; }
        public List<string> Gateways { get; set; }
        public List<string> DnsServers { get; set; }

        public NetworkAdapterSnapshot()
        {
            IPv4Addresses = new List<string>();
            IPv6Addresses = new List<string>();
            Gateways = new List<string>();
            DnsServers = new List<string>();
        }
    }

    public sealed class MtuProbeResult
    {
        public bool Available { get; set; }
        /// <summary>
        /// The netsh and Windows API readings are separate nullable ints, so a missing reading
        /// stays null instead of looking like an MTU of 0.
        /// </summary>
        public int? NetshMtu { get; set; }
        public int? WindowsApiMtu { get; set; }
        public string InterfaceName { get; set; }
        public string Source { get; set; }
        public string Error { get; set; }
    }

    public sealed class PingStatistics
    {
        public string Label { get; set; }
        public string Target { get; set; }
        public bool Available { get; set; }
        public int SamplesSent { get; set; }
        public int SamplesReceived { get; set; }
        public double LossPercent { get; set; }
        /// <summary>
        /// The timing figures are nullable, so they can stay unset rather than reading as 0 ms.
        /// </summary>
        public double? MinimumMs { get; set; }
        public double? AverageMs { get; set; }
        public double? MedianMs { get; set; }
        public double? P95Ms { get; set; }
        public double? MaximumMs { get; set; }
        public double? JitterMs { get; set; }
        /// <summary>
        /// The default label describes jitter as the mean absolute difference between consecutive
        /// RTTs, for example 10, 14, 12 ms gives differences 4 and 2 and a jitter of 3 ms. The
        /// label is fixed text, so storing another calculation in JitterMs would need this text
        /// changed too.
        /// </summary>
        public string JitterMethod { get; set; }
        /// <summary>
        /// Only successful round trips go in this list, as whole milliseconds; failures are kept as
        /// text in Failures.
        /// </summary>
        public List<long> SuccessfulRoundTripsMs { get; set; }
        public List<string> Failures { get; set; }
        public string Note { get; set; }

        public PingStatistics()
        {
            SuccessfulRoundTripsMs = new List<long>();
            Failures = new List<string>();
            JitterMethod = "Diferencia absoluta media entre RTT consecutivos";
        }
    }

    public sealed class DnsProbeResult
    {
        public string HostName { get; set; }
        public bool Success { get; set; }
        /// <summary>
        /// TimedOut is a flag of its own next to Success, so a timeout can be told apart from other
        /// failures, which carry their text in Error.
        /// </summary>
        public bool TimedOut { get; set; }
        public long DurationMs { get; set; }
        public List<string> Addresses { get; set; }
        public string Error { get; set; }

        public DnsProbeResult()
        {
            Addresses = new List<string>();
        }
    }

    public sealed class PotentialNetworkProcess
    {
        public string ProcessName { get; set; }
        public string DisplayName { get; set; }
        public string Category { get; set; }
        public int Instances { get; set; }
        /// <summary>
        /// ProcessIds holds one id per matched process, and Instances is a separate count that is
        /// not kept in step with this list automatically.
        /// </summary>
        public List<int> ProcessIds { get; set; }
        public bool ActivityConfirmed { get; set; }
        public string Note { get; set; }

        public PotentialNetworkProcess()
        {
            ProcessIds = new List<int>();
        }
    }

    public sealed class NetworkRecommendation
    {
        public string Code { get; set; }
        public string Severity { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string ActionKey { get; set; }
        /// <summary>
        /// Marks whether the recommendation may be applied automatically; ActionKey links it to an
        /// action.
        /// </summary>
        public bool AutomaticChangeAllowed { get; set; }
    }

    public sealed class NetworkDiagnosticResult
    {
        /// <summary>
        /// The measurement time is stored as a string, not a DateTime, so its format depends on
        /// whoever fills it.
        /// </summary>
        public string MeasuredAtUtc { get; set; }
        public long ElapsedMilliseconds { get; set; }
        public string Status { get; set; }
        public string Summary { get; set; }
        public bool ChangesMade { get; set; }
        public NetworkAdapterSnapshot ActiveAdapter { get; set; }
        public MtuProbeResult Mtu { get; set; }
        public PingStatistics GatewayPing { get; set; }
        public PingStatistics InternetPing { get; set; }
        public List<DnsProbeResult> DnsTests { get; set; }
        public List<PotentialNetworkProcess> PotentialBandwidthProcesses { get; set; }
        public List<NetworkRecommendation> Recommendations { get; set; }
        public List<string> Warnings { get; set; }

        public NetworkDiagnosticResult()
        {
            DnsTests = new List<DnsProbeResult>();
            PotentialBandwidthProcesses = new List<PotentialNetworkProcess>();
            Recommendations = new List<NetworkRecommendation>();
            Warnings = new List<string>();
            // Set explicitly to false, which is also the default for bool, so a new result reports
            // that no changes were made.
            ChangesMade = false;
        }
    }

    public sealed class NetworkRepairResult
    {
        public string RepairKey { get; set; }
        public string StartedAtUtc { get; set; }
        public string CompletedAtUtc { get; set; }
        public bool Success { get; set; }
        public bool Verified { get; set; }
        /// <summary>
        /// Success, Verified and a changed cache snapshot are separate flags, so a command can
        /// succeed without passing verification.
        /// </summary>
        public bool CacheSnapshotChanged { get; set; }
        public int? CommandExitCode { get; set; }
        public int? VerificationExitCode { get; set; }
        /// <summary>
        /// Before and after sizes of the cache snapshot are stored as character counts, not as
        /// entry counts.
        /// </summary>
        public int BeforeCacheCharacters { get; set; }
        public int AfterCacheCharacters { get; set; }
        public string Message { get; set; }
        public string CommandOutput { get; set; }
        public string VerificationDetails { get; set; }
        public string Error { get; set; }
    }
}
