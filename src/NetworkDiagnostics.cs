/*
 * Runs a read-only network check on Windows and returns one result object. The public Diagnose
 * overloads all lead to the four-argument version. That version picks the busiest-looking active
 * adapter, reads its MTU through both the .NET API and netsh, and pings the gateway and a public
 * probe in parallel. It then resolves three host names in parallel and lists running processes
 * that match a fixed name table. Recommendations are built from that result, and the overall
 * status is derived from their severities. RepairFlushDns is the single mutating action: it runs
 * ipconfig /flushdns between two /displaydns snapshots so the flush can be verified.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace WarzoneSupport
{
    // Static, read-only network diagnostics. Nothing here changes adapter settings,
    // registry entries, MTU, VPN state, applications or router configuration.
    // The only mutating operation is the lightweight DNS cache flush; it is
    // offered as an explicit user action and verified against the cache afterwards.
    public static class NetworkDiagnostics
    {
        /// <summary>
        /// Ten echoes per target; with the 900 ms timeout below, one unresponsive target costs
        /// about 10 × 900 + 9 × 75 = 9675 ms.
        /// </summary>
        private const int DefaultPingSamples = 10;
        private const int DefaultPingTimeoutMs = 900;
        /// <summary>
        /// Per host name; each DNS probe stops waiting after this many milliseconds, even if
        /// resolution is still running.
        /// </summary>
        private const int DnsTimeoutMs = 3000;
        // Read once. The default is the public probe; runs and tests here point it at this machine.
        private static readonly string PublicProbeAddress = Environment.GetEnvironmentVariable("WARZONE_PUBLIC_PROBE") ?? "1.1.1.1";

        /// <summary>
        /// Convenience overload: default sample count and timeout, and no progress reporting.
        /// </summary>
        public static NetworkDiagnosticResult Diagnose()
        {
            return Diagnose(DefaultPingSamples, DefaultPingTimeoutMs, null);
        }

        /// <summary>
        /// Default sample count and timeout, with progress messages sent to the given callback.
        /// </summary>
        public static NetworkDiagnosticResult Diagnose(Action<string> progress)
        {
            return Diagnose(DefaultPingSamples, DefaultPingTimeoutMs, progress);
        }

        /// <summary>
        /// Custom sample count and timeout, without progress reporting.
        /// </summary>
        public static NetworkDiagnosticResult Diagnose(int pingSamples, int pingTimeoutMilliseconds)
        {
            return Diagnose(pingSamples, pingTimeoutMilliseconds, null);
        }

        /// <summary>
        /// Fills a NetworkDiagnosticResult step by step. Later steps read fields written by earlier
        /// ones: the gateway comes from the adapter snapshot, and the recommendations read
        /// everything gathered before them. The order of calls below must therefore stay as it is.
        /// </summary>
        public static NetworkDiagnosticResult Diagnose(int pingSamples, int pingTimeoutMilliseconds, Action<string> progress)
        {
            // Out-of-range sample counts fail fast before any probe runs; 3 is the smallest count
            // that gives a median, P95 and jitter any meaning.
            if (pingSamples < 3 || pingSamples > 30) throw new ArgumentOutOfRangeException("pingSamples", "Usa entre 3 y 30 muestras de ping.");
            if (pingTimeoutMilliseconds < 250 || pingTimeoutMilliseconds > 5000) throw new ArgumentOutOfRangeException("pingTimeoutMilliseconds", "Usa un tiempo de espera entre 250 y 5000 ms.");

            // Times the whole run, including every ping, DNS and process step; stopped just before
            // returning.
            Stopwatch timer = Stopwatch.StartNew();
            NetworkDiagnosticResult result = new NetworkDiagnosticResult();
            // The "o" format gives an ISO 8601 round-trip timestamp in UTC.
            result.MeasuredAtUtc = DateTime.UtcNow.ToString("o");

            SafeProgress(progress, "Detectando el adaptador que usa la ruta principal...");
            NetworkInterface adapter = SelectActiveInterface();
            // A missing adapter leaves ActiveAdapter null; later steps and BuildRecommendations
            // handle that null instead of aborting.
            if (adapter == null) result.Warnings.Add("Windows no informó un adaptador de red activo con dirección IP."); else result.ActiveAdapter = CreateAdapterSnapshot(adapter, result.Warnings);

            SafeProgress(progress, "Leyendo el MTU actual sin modificarlo...");
            // Called even when adapter is null; ProbeMtuReadOnly then returns a result with only
            // an error set.
            result.Mtu = ProbeMtuReadOnly(adapter);

            // Null when there is no adapter or no gateway, which turns the gateway ping into an
            // "unavailable" entry.
            string gateway = GetPreferredGateway(result.ActiveAdapter);

            // Windows can wait in the ICMP layer for several seconds while a
            // probe has no reply. Running the two sequential ping measures in
            // separate tasks avoids one unresponsive target delaying the whole
            // diagnostic; each Ping instance opens its own ICMP handle.
            SafeProgress(progress, "Midiendo latencia, variación y pérdida de paquetes...");
            // Each parallel branch writes only its own variable. Parallel.Invoke returns only
            // after both branches finish, so both values are set when they are copied into the
            // result.
            PingStatistics gatewayPing = null;
            PingStatistics internetPing = null;
            Parallel.Invoke(
                () => { gatewayPing = string.IsNullOrEmpty(gateway) ? CreateUnavailablePing("Puerta de enlace", "No se detectó puerta de enlace.") : MeasurePing("Puerta de enlace", gateway, pingSamples, pingTimeoutMilliseconds); },
                () => { internetPing = MeasurePing("Internet (referencia ICMP)", PublicProbeAddress, pingSamples, pingTimeoutMilliseconds); });
            result.GatewayPing = gatewayPing;
            result.InternetPing = internetPing;

            SafeProgress(progress, "Comprobando la resolución DNS de Windows...");
            // Fixed sample of names resolved through the normal Windows resolver.
            string[] dnsHosts = new string[] { "www.callofduty.com", "support.activision.com", "www.microsoft.com" };
            DnsProbeResult[] dnsResults = new DnsProbeResult[dnsHosts.Length];
            // Each iteration writes only its own array slot, so no locking is needed and results
            // keep the order of dnsHosts.
            Parallel.For(0, dnsHosts.Length, index => { dnsResults[index] = MeasureDns(dnsHosts[index], DnsTimeoutMs); });
            result.DnsTests.AddRange(dnsResults);

            SafeProgress(progress, "Buscando aplicaciones que podrían consumir ancho de banda...");
            // Process lookup errors are appended to the same warnings list that adapter reading
            // uses.
            result.PotentialBandwidthProcesses = FindPotentialBandwidthProcesses(result.Warnings);
            result.Recommendations = BuildRecommendations(result);
            // Must run after BuildRecommendations, because the status is derived solely from the
            // recommendation severities.
            SetOverallStatus(result);

            timer.Stop();
            result.ElapsedMilliseconds = timer.ElapsedMilliseconds;
            SafeProgress(progress, "Diagnóstico de red terminado; no se cambió ninguna configuración.");
            return result;
        }

        // Flush only Windows' DNS resolver cache. It does not reinstall,
        // restart or reconfigure network components, and it is reversible by
        // DNS traffic: Windows can immediately repopulate a cache entry.
        public static NetworkRepairResult RepairFlushDns()
        {
            // Three ipconfig runs in sequence, each limited to 15 s: a snapshot before, the flush,
            // and a snapshot after. The two snapshots are compared only to fill in the
            // verification details.
            NetworkRepairResult result = new NetworkRepairResult();
            result.RepairKey = "repair_flush_dns";
            result.StartedAtUtc = DateTime.UtcNow.ToString("o");

            CommandExecutionResult before = RunFixedCommand("ipconfig.exe", "/displaydns", 15000);
            CommandExecutionResult flush = RunFixedCommand("ipconfig.exe", "/flushdns", 15000);
            CommandExecutionResult after = RunFixedCommand("ipconfig.exe", "/displaydns", 15000);
            // Standard output and error are joined and trimmed, so a failed snapshot still
            // contributes its error text to the comparison.
            string beforeCache = CombineCommandText(before);
            string afterCache = CombineCommandText(after);
            result.BeforeCacheCharacters = beforeCache.Length;
            result.AfterCacheCharacters = afterCache.Length;
            // Compares SHA-256 digests of both snapshots. An unchanged snapshot still counts as
            // verified, for example when the cache was already empty.
            result.CacheSnapshotChanged =
                !string.Equals(HashText(beforeCache), HashText(afterCache), StringComparison.Ordinal);
            result.CommandExitCode = flush.ExitCode;
            result.VerificationExitCode = after.ExitCode;
            // The saved flush output is capped at 2048 characters plus a truncation marker.
            result.CommandOutput = LimitText(CombineCommandText(flush), 2048);
            // Success needs the flush to have started, finished within the timeout and exited with
            // code 0. A null ExitCode (from a timeout or an exception) always fails this check.
            result.Success = flush.Started && !flush.TimedOut && flush.ExitCode.HasValue && flush.ExitCode.Value == 0;
            // Verification also requires the follow-up /displaydns to succeed; the exit code of
            // the first snapshot is not checked.
            result.Verified = result.Success
                && after.Started && !after.TimedOut && after.ExitCode.HasValue && after.ExitCode.Value == 0;
            if (result.Verified)
            {
                result.Message = "Windows aceptó la limpieza de caché DNS y la caché pudo consultarse de nuevo.";
                result.VerificationDetails = result.CacheSnapshotChanged
                    ? "La instantánea de la caché cambió después de la reparación. Windows puede repoblarla inmediatamente al resolver nuevos nombres."
                    : "La consulta posterior funcionó. La instantánea era igual (puede ocurrir si la caché ya estaba vacía).";
            }
            else
            {
                result.Message = "No se pudo verificar por completo la reparación de DNS.";
                result.VerificationDetails = "La verificación exige código 0 tanto en ipconfig /flushdns como en la consulta posterior ipconfig /displaydns.";
                // Takes the first non-blank text from the flush errors, then from the verification
                // errors. The two timeout messages below are used only when none of these has
                // text.
                result.Error = FirstNonEmpty(flush.Error, flush.StandardError, after.Error, after.StandardError);
                if (String.IsNullOrEmpty(result.Error) && flush.TimedOut) result.Error = "La limpieza de DNS agotó el tiempo de espera.";
                if (String.IsNullOrEmpty(result.Error) && after.TimedOut) result.Error = "La consulta de verificación agotó el tiempo de espera.";
            }
            result.CompletedAtUtc = DateTime.UtcNow.ToString("o");
            return result;
        }

        /// <summary>
        /// Alias kept as a second public entry point; it behaves exactly like RepairFlushDns.
        /// </summary>
        public static NetworkRepairResult FlushDnsCache()
        {
            return RepairFlushDns();
        }

        /// <summary>
        /// Scores every interface that is up, is not loopback and has a non-loopback IPv4 or IPv6
        /// address, then returns the highest scorer. A usable gateway adds 1000, so it outweighs
        /// every other factor combined. For example, wired 1 Gbps with a gateway scores 1000 + 180
        /// + 10 = 1190, while Wi-Fi at 866 Mbps with a gateway scores 1000 + 160 + 8 = 1168. Ties
        /// keep the earlier interface because the comparison is strict. Returns null only when no
        /// interface passes the filters.
        /// </summary>
        private static NetworkInterface SelectActiveInterface()
        {
            NetworkInterface best = null;
            // Starting at int.MinValue means any interface that passes the filters wins, even one
            // with a negative score such as a tunnel.
            int bestScore = int.MinValue;
            foreach (NetworkInterface candidate in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (candidate.OperationalStatus != OperationalStatus.Up) continue;
                if (candidate.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                int score = 0;
                try
                {
                    IPInterfaceProperties properties = candidate.GetIPProperties();
                    bool hasIp = properties.UnicastAddresses.Any(item => !IPAddress.IsLoopback(item.Address) && (item.Address.AddressFamily == AddressFamily.InterNetwork || item.Address.AddressFamily == AddressFamily.InterNetworkV6));
                    if (!hasIp) continue;
                    // The unspecified addresses are excluded, so only a real next hop counts as a
                    // gateway.
                    bool hasGateway = properties.GatewayAddresses.Any(item => item.Address != null && !item.Address.Equals(IPAddress.Any) && !item.Address.Equals(IPAddress.IPv6Any));
                    if (hasGateway) score += 1000;
                }
                catch { continue; }

                if (candidate.NetworkInterfaceType == NetworkInterfaceType.Ethernet || candidate.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet || candidate.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx || candidate.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT) score += 180;
                else if (candidate.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) score += 160;
                else if (candidate.NetworkInterfaceType == NetworkInterfaceType.Tunnel) score -= 250;
                // Integer division gives one point per full 100 Mbps, capped at 100 points (10
                // Gbps); links under 100 Mbps get nothing here.
                if (candidate.Speed > 0) score += (int)Math.Min(100, candidate.Speed / 100000000L);
                if (candidate.IsReceiveOnly) score -= 100;
                if (score > bestScore) { best = candidate; bestScore = score; }
            }
            return best;
        }

        /// <summary>
        /// Copies the adapter's identity, type, link speed, addresses, gateways, DNS servers and
        /// DHCP flag into a plain snapshot. If reading the IP properties fails, the snapshot keeps
        /// whatever was filled before the error and a warning is added instead of throwing.
        /// </summary>
        private static NetworkAdapterSnapshot CreateAdapterSnapshot(NetworkInterface adapter, List<string> warnings)
        {
            NetworkAdapterSnapshot snapshot = new NetworkAdapterSnapshot();
            snapshot.Id = adapter.Id;
            snapshot.Name = adapter.Name;
            snapshot.Description = adapter.Description;
            snapshot.InterfaceType = FriendlyInterfaceType(adapter.NetworkInterfaceType);
            snapshot.OperationalStatus = adapter.OperationalStatus.ToString();
            // Speed is in bits per second, so 866,000,000 becomes 866.0 Mbps; an unknown or
            // negative speed is stored as 0.
            snapshot.LinkSpeedMbps = adapter.Speed > 0 ? Math.Round(adapter.Speed / 1000000.0, 1) : 0;

            try
            {
                IPInterfaceProperties properties = adapter.GetIPProperties();
                foreach (UnicastIPAddressInformation address in properties.UnicastAddresses)
                {
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork) snapshot.IPv4Addresses.Add(address.Address.ToString());
                    else if (address.Address.AddressFamily == AddressFamily.InterNetworkV6) snapshot.IPv6Addresses.Add(address.Address.ToString());
                }
                foreach (GatewayIPAddressInformation gateway in properties.GatewayAddresses)
                {
                    // Uses the same unspecified-address filter as SelectActiveInterface, so both
                    // methods agree on whether a gateway exists.
                    if (gateway.Address != null && !gateway.Address.Equals(IPAddress.Any) && !gateway.Address.Equals(IPAddress.IPv6Any)) snapshot.Gateways.Add(gateway.Address.ToString());
                }
                foreach (IPAddress dns in properties.DnsAddresses) snapshot.DnsServers.Add(dns.ToString());
                snapshot.HasDefaultGateway = snapshot.Gateways.Count > 0;
                // The IPv4 properties can throw, for example on an IPv6-only interface; DHCP is
                // then reported as false without losing the data already read.
                try
                {
                    IPv4InterfaceProperties ipv4 = properties.GetIPv4Properties();
                    snapshot.DhcpEnabled = ipv4 != null && ipv4.IsDhcpEnabled;
                }
                catch { snapshot.DhcpEnabled = false; }
            }
            catch (Exception ex) { warnings.Add("No se pudieron leer todos los datos del adaptador: " + ex.Message); }
            return snapshot;
        }

        /// <summary>
        /// Turns an interface type into a display label. The Ethernet variants and tunnels share
        /// the labels used by BuildRecommendations, which matches the "Wi-Fi" text.
        /// </summary>
        private static string FriendlyInterfaceType(NetworkInterfaceType type)
        {
            if (type == NetworkInterfaceType.Wireless80211) return "Wi-Fi";
            if (type == NetworkInterfaceType.Ethernet || type == NetworkInterfaceType.GigabitEthernet || type == NetworkInterfaceType.FastEthernetFx || type == NetworkInterfaceType.FastEthernetT) return "Ethernet";
            if (type == NetworkInterfaceType.Tunnel) return "Túnel/VPN";
            return type.ToString();
        }

        /// <summary>
        /// Reports the MTU from two sources without changing anything. WindowsApiMtu comes from the
        /// .NET IPv4 properties. NetshMtu comes from the netsh subinterface table row whose name
        /// matches the adapter. Available is set only when a netsh row matched and parsed.
        /// </summary>
        private static MtuProbeResult ProbeMtuReadOnly(NetworkInterface adapter)
        {
            MtuProbeResult result = new MtuProbeResult();
            result.Source = "netsh interface ipv4 show subinterfaces (solo lectura)";
            result.InterfaceName = adapter == null ? null : adapter.Name;
            if (adapter == null)
            {
                result.Error = "No hay adaptador activo para asociar con la salida de netsh.";
                return result;
            }

            try
            {
                IPv4InterfaceProperties ipv4 = adapter.GetIPProperties().GetIPv4Properties();
                // A failure here is ignored, so WindowsApiMtu simply stays empty and the netsh
                // step still runs.
                if (ipv4 != null) result.WindowsApiMtu = ipv4.Mtu;
            }
            catch { }

            CommandExecutionResult command = RunFixedCommand("netsh.exe", "interface ipv4 show subinterfaces", 15000);
            // Any launch failure, timeout or non-zero exit ends the probe with an error; the API
            // value read above is kept.
            if (!command.Started || command.TimedOut || !command.ExitCode.HasValue || command.ExitCode.Value != 0)
            {
                result.Error = FirstNonEmpty(command.Error, command.StandardError, "netsh no devolvió una salida válida.");
                return result;
            }

            string output = command.StandardOutput ?? string.Empty;
            // Matches data rows made of a leading integer (group 1, the MTU), another integer, two
            // numeric columns that may contain dots or commas, and the rest of the line (group 2,
            // the interface name). Header and separator lines do not start with digits, so they
            // never match.
            Regex rowPattern = new Regex("^\\s*(\\d+)\\s+\\d+\\s+[\\d\\.,]+\\s+[\\d\\.,]+\\s+(.+?)\\s*$", RegexOptions.Multiline);
            // Whitespace is collapsed on both sides, and names are compared case-insensitively, so
            // spacing differences in netsh's column layout do not prevent a match.
            string expectedName = NormalizeWhitespace(adapter.Name);
            foreach (Match row in rowPattern.Matches(output))
            {
                string rowName = NormalizeWhitespace(row.Groups[2].Value);
                if (!String.Equals(expectedName, rowName, StringComparison.OrdinalIgnoreCase)) continue;
                int mtu;
                // The first matching row with a parsable MTU wins and ends the search.
                if (Int32.TryParse(row.Groups[1].Value, out mtu))
                {
                    result.NetshMtu = mtu;
                    result.Available = true;
                    return result;
                }
            }
            result.Error = "netsh respondió, pero no se encontró la fila del adaptador '" + adapter.Name + "'.";
            return result;
        }

        /// <summary>
        /// Sends the given number of echoes one after another on a single Ping instance, then
        /// derives the statistics from the successful round trips only. Loss is the share of echoes
        /// that did not succeed, e.g. (10 − 8) × 100 / 10 = 20.0 %.
        /// </summary>
        private static PingStatistics MeasurePing(string label, string target, int samples, int timeoutMilliseconds)
        {
            PingStatistics stats = new PingStatistics();
            stats.Label = label;
            stats.Target = target;
            // Available stays true even when no echo succeeds; that case is reported through
            // SamplesReceived of 0 and the note.
            stats.Available = true;
            stats.SamplesSent = samples;
            // The same fixed 32-byte ASCII payload is sent with every echo.
            byte[] buffer = Encoding.ASCII.GetBytes("MacheteWarzoneNetworkProbe-32byt");
            using (Ping ping = new Ping())
            {
                for (int index = 0; index < samples; index++)
                {
                    try
                    {
                        PingReply reply = ping.Send(target, timeoutMilliseconds, buffer);
                        // Non-success statuses and exceptions are both recorded as failure
                        // strings, so each attempt lands in exactly one of the two lists.
                        if (reply != null && reply.Status == IPStatus.Success) stats.SuccessfulRoundTripsMs.Add(reply.RoundtripTime);
                        else stats.Failures.Add(reply == null ? "Sin respuesta" : reply.Status.ToString());
                    }
                    catch (Exception ex) { stats.Failures.Add(ex.GetType().Name + ": " + ex.Message); }
                    // A short pause between echoes, skipped after the last one.
                    if (index + 1 < samples) Thread.Sleep(75);
                }
            }

            stats.SamplesReceived = stats.SuccessfulRoundTripsMs.Count;
            stats.LossPercent = Math.Round((samples - stats.SamplesReceived) * 100.0 / samples, 1);
            if (stats.SamplesReceived == 0)
            {
                stats.Note = "Sin respuestas ICMP. Algunos routers o proveedores bloquean ICMP; esto por sí solo no demuestra que Internet esté caído.";
                return stats;
            }

            // A sorted copy is made for min, max and percentiles; the original list keeps arrival
            // order, which the jitter calculation needs.
            List<long> sorted = stats.SuccessfulRoundTripsMs.OrderBy(value => value).ToList();
            stats.MinimumMs = sorted[0];
            stats.MaximumMs = sorted[sorted.Count - 1];
            stats.AverageMs = Math.Round(stats.SuccessfulRoundTripsMs.Average(), 1);
            stats.MedianMs = Math.Round(Percentile(sorted, 50), 1);
            stats.P95Ms = Math.Round(Percentile(sorted, 95), 1);
            // Jitter is the mean absolute change between consecutive successful replies in arrival
            // order, e.g. 20, 24, 21 ms gives (4 + 3) / 2 = 3.5 ms. A single reply gives 0.
            if (stats.SuccessfulRoundTripsMs.Count > 1)
            {
                double totalDifference = 0;
                for (int index = 1; index < stats.SuccessfulRoundTripsMs.Count; index++) totalDifference += Math.Abs(stats.SuccessfulRoundTripsMs[index] - stats.SuccessfulRoundTripsMs[index - 1]);
                stats.JitterMs = Math.Round(totalDifference / (stats.SuccessfulRoundTripsMs.Count - 1), 1);
            }
            else stats.JitterMs = 0;
            stats.Note = "Muestra ICMP corta; úsala para orientar el diagnóstico y repítela durante una partida para confirmar.";
            return stats;
        }

        /// <summary>
        /// Marks a target that was never probed; AddPingRecommendations skips such entries because
        /// Available is false.
        /// </summary>
        private static PingStatistics CreateUnavailablePing(string label, string reason)
        {
            return new PingStatistics { Label = label, Available = false, Note = reason };
        }

        /// <summary>
        /// Linear-interpolation percentile on an already sorted list. With 10 values, P95 sits at
        /// position 0.95 × 9 = 8.55, giving s[8] + (s[9] − s[8]) × 0.55; with s[8] = 20 and s[9] =
        /// 30 that is 25.5. The median of 10 values is the average of s[4] and s[5].
        /// </summary>
        private static double Percentile(List<long> sorted, double percentile)
        {
            if (sorted == null || sorted.Count == 0) return 0;
            if (sorted.Count == 1) return sorted[0];
            double position = (percentile / 100.0) * (sorted.Count - 1);
            int lower = (int)Math.Floor(position);
            int upper = (int)Math.Ceiling(position);
            if (lower == upper) return sorted[lower];
            double weight = position - lower;
            return sorted[lower] + ((sorted[upper] - sorted[lower]) * weight);
        }

        /// <summary>
        /// Resolves on a background task so the caller can stop waiting after the timeout.
        /// DurationMs measures the wait, so a timed-out probe reports roughly the timeout value.
        /// </summary>
        private static DnsProbeResult MeasureDns(string hostName, int timeoutMilliseconds)
        {
            DnsProbeResult result = new DnsProbeResult();
            result.HostName = hostName;
            Stopwatch timer = Stopwatch.StartNew();
            Task<DnsPayload> task = Task.Factory.StartNew(() =>
            {
                DnsPayload payload = new DnsPayload();
                try
                {
                    // GetHostAddresses follows the Windows resolver, including cache,
                    // DNS servers and name-resolution policy configured by the user.
                    IPAddress[] addresses = Dns.GetHostAddresses(hostName);
                    // Keeps only IPv4 and IPv6 addresses, as distinct strings, and at most eight
                    // of them.
                    payload.Addresses = addresses.Where(address => address.AddressFamily == AddressFamily.InterNetwork || address.AddressFamily == AddressFamily.InterNetworkV6).Select(address => address.ToString()).Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToList();
                    payload.Success = payload.Addresses.Count > 0;
                    if (!payload.Success) payload.Error = "Windows no devolvió direcciones.";
                }
                catch (Exception ex) { payload.Error = ex.GetType().Name + ": " + ex.Message; }
                return payload;
            });
            bool completed = false;
            try { completed = task.Wait(timeoutMilliseconds); }
            catch (AggregateException ex) { result.Error = ex.GetBaseException().Message; }
            timer.Stop();
            result.DurationMs = timer.ElapsedMilliseconds;
            // On timeout, the resolution task is left to finish in the background and its result
            // is ignored.
            if (!completed)
            {
                result.TimedOut = true;
                result.Error = "La resolución superó " + timeoutMilliseconds + " ms.";
                return result;
            }
            // Safe to read without blocking here, because the task is known to have completed.
            DnsPayload payloadResult = task.Result;
            result.Success = payloadResult.Success;
            result.Error = payloadResult.Error;
            result.Addresses = payloadResult.Addresses;
            return result;
        }

        /// <summary>
        /// Lists running processes whose names appear in the known-process table, grouped by name,
        /// with an instance count and the process IDs. Presence is all this checks;
        /// ActivityConfirmed is always false. The result is sorted by category, then display name.
        /// </summary>
        private static List<PotentialNetworkProcess> FindPotentialBandwidthProcesses(List<string> warnings)
        {
            Dictionary<string, ProcessDescriptor> known = BuildKnownProcessMap();
            Dictionary<string, PotentialNetworkProcess> grouped = new Dictionary<string, PotentialNetworkProcess>(StringComparer.OrdinalIgnoreCase);
            Process[] processes;
            // If the process list cannot be read, a warning is added and an empty list is
            // returned, so the diagnostic continues.
            try { processes = Process.GetProcesses(); }
            catch (Exception ex) { warnings.Add("No se pudo enumerar los procesos: " + ex.Message); return new List<PotentialNetworkProcess>(); }
            foreach (Process process in processes)
            {
                try
                {
                    // ProcessName has no ".exe" extension, which is why the table keys are written
                    // without one.
                    string name = process.ProcessName;
                    ProcessDescriptor descriptor;
                    if (!known.TryGetValue(name, out descriptor)) continue;
                    PotentialNetworkProcess item;
                    if (!grouped.TryGetValue(name, out item))
                    {
                        item = new PotentialNetworkProcess();
                        item.ProcessName = name;
                        item.DisplayName = descriptor.DisplayName;
                        item.Category = descriptor.Category;
                        item.Note = descriptor.Note;
                        item.ActivityConfirmed = false;
                        grouped[name] = item;
                    }
                    item.Instances++;
                    item.ProcessIds.Add(process.Id);
                }
                catch { }
                finally { process.Dispose(); }
            }
            return grouped.Values.OrderBy(item => item.Category).ThenBy(item => item.DisplayName).ToList();
        }

        /// <summary>
        /// Table of process names keyed case-insensitively. Several names can map to the same
        /// display name, and each such name is grouped separately in the process list.
        /// </summary>
        private static Dictionary<string, ProcessDescriptor> BuildKnownProcessMap()
        {
            Dictionary<string, ProcessDescriptor> map = new Dictionary<string, ProcessDescriptor>(StringComparer.OrdinalIgnoreCase);
            AddProcess(map, "Battle.net", "Battle.net", "Launcher/descarga", "Confirma que no esté actualizando Call of Duty mientras juegas.");
            AddProcess(map, "Agent", "Blizzard Update Agent", "Launcher/descarga", "Puede gestionar descargas de Battle.net; su presencia no confirma una descarga.");
            AddProcess(map, "steam", "Steam", "Launcher/descarga", "Pausa las descargas de Steam durante la medición y la partida.");
            AddProcess(map, "EpicGamesLauncher", "Epic Games Launcher", "Launcher/descarga", "Confirma que no tenga actualizaciones activas.");
            AddProcess(map, "EpicWebHelper", "Epic Games Web Helper", "Launcher/descarga", "Es parte del launcher; su presencia no confirma consumo alto.");
            AddProcess(map, "EADesktop", "EA app", "Launcher/descarga", "Confirma que no tenga actualizaciones activas.");
            AddProcess(map, "EABackgroundService", "EA Background Service", "Launcher/descarga", "Puede apoyar actualizaciones de EA; revisa la cola del launcher.");
            AddProcess(map, "UbisoftConnect", "Ubisoft Connect", "Launcher/descarga", "Confirma que no tenga actualizaciones activas.");
            AddProcess(map, "upc", "Ubisoft Connect", "Launcher/descarga", "Confirma que no tenga actualizaciones activas.");
            AddProcess(map, "GalaxyClient", "GOG Galaxy", "Launcher/descarga", "Confirma que no tenga actualizaciones activas.");
            AddProcess(map, "OneDrive", "Microsoft OneDrive", "Sincronización", "La sincronización de archivos puede competir por la subida; pausarla es reversible.");
            AddProcess(map, "Dropbox", "Dropbox", "Sincronización", "La sincronización de archivos puede competir por la subida; pausarla es reversible.");
            AddProcess(map, "GoogleDriveFS", "Google Drive", "Sincronización", "La sincronización de archivos puede competir por la subida; pausarla es reversible.");
            AddProcess(map, "qBittorrent", "qBittorrent", "P2P/descarga", "Detén las transferencias P2P antes de medir o jugar.");
            AddProcess(map, "uTorrent", "µTorrent", "P2P/descarga", "Detén las transferencias P2P antes de medir o jugar.");
            AddProcess(map, "BitTorrent", "BitTorrent", "P2P/descarga", "Detén las transferencias P2P antes de medir o jugar.");
            AddProcess(map, "obs64", "OBS Studio", "Streaming/grabación", "Transmitir consume subida y codificación; mantenlo solo si el perfil será de streaming.");
            AddProcess(map, "obs32", "OBS Studio", "Streaming/grabación", "Transmitir consume subida y codificación; mantenlo solo si el perfil será de streaming.");
            AddProcess(map, "Streamlabs", "Streamlabs", "Streaming/grabación", "Transmitir consume subida y codificación; mantenlo solo si el perfil será de streaming.");
            AddProcess(map, "XSplit.Core", "XSplit", "Streaming/grabación", "Transmitir consume subida y codificación; mantenlo solo si el perfil será de streaming.");
            AddProcess(map, "TwitchStudio", "Twitch Studio", "Streaming/grabación", "Transmitir consume subida y codificación; mantenlo solo si el perfil será de streaming.");
            AddProcess(map, "Discord", "Discord", "Comunicación/streaming", "La llamada normal suele ser ligera; compartir pantalla o transmitir sí puede consumir más subida.");
            AddProcess(map, "Parsec", "Parsec", "Escritorio remoto", "Una sesión remota activa consume red y puede alterar la medición.");
            AddProcess(map, "AnyDesk", "AnyDesk", "Escritorio remoto", "Una sesión remota activa consume red y puede alterar la medición.");
            AddProcess(map, "TeamViewer", "TeamViewer", "Escritorio remoto", "Una sesión remota activa consume red y puede alterar la medición.");
            AddProcess(map, "RustDesk", "RustDesk", "Escritorio remoto", "Una sesión remota activa consume red y puede alterar la medición.");
            return map;
        }

        private static void AddProcess(Dictionary<string, ProcessDescriptor> map, string processName, string displayName, string category, string note)
        {
            // The indexer is used instead of Add, so a repeated name replaces the earlier entry
            // rather than throwing.
            map[processName] = new ProcessDescriptor(displayName, category, note);
        }

        /// <summary>
        /// Builds the advice list in a fixed order: adapter, MTU, gateway ping, internet ping, DNS,
        /// processes, and then two entries that are always added. Because AddRecommendation ignores
        /// repeated codes, the first entry with a given code wins.
        /// </summary>
        private static List<NetworkRecommendation> BuildRecommendations(NetworkDiagnosticResult result)
        {
            List<NetworkRecommendation> recommendations = new List<NetworkRecommendation>();
            if (result.ActiveAdapter == null) AddRecommendation(recommendations, "adapter_missing", "critical", "Sin adaptador principal", "Windows no mostró una interfaz activa con IP. Revisa cable, Wi-Fi y el estado del adaptador.");
            else
            {
                if (String.Equals(result.ActiveAdapter.InterfaceType, "Wi-Fi", StringComparison.OrdinalIgnoreCase)) AddRecommendation(recommendations, "prefer_ethernet", "warning", "Ethernet da una base más estable", "Si es posible usa cable Ethernet para la prueba y para jugar. No aumenta los FPS, pero suele reducir variación, pérdida e interferencia.");
                if (!result.ActiveAdapter.HasDefaultGateway) AddRecommendation(recommendations, "gateway_missing", "warning", "No se detectó puerta de enlace", "El adaptador tiene IP, pero no muestra una ruta de salida normal. Reconecta la red o revisa la configuración del router.");
                // Only a known speed below 100 Mbps triggers this; a speed of 0 means unknown and
                // is skipped.
                if (result.ActiveAdapter.LinkSpeedMbps > 0 && result.ActiveAdapter.LinkSpeedMbps < 100) AddRecommendation(recommendations, "link_speed_low", "info", "Enlace negociado por debajo de 100 Mbps", "Eso no implica por sí solo ping alto ni menos FPS, pero deja menos margen para descargas simultáneas. Revisa cable/puerto solo si esperabas más velocidad.");
            }
            if (result.Mtu != null && result.Mtu.Available && result.Mtu.NetshMtu != null)
            {
                int mtu = result.Mtu.NetshMtu.Value;
                // Values outside 1280–1500 are flagged only when netsh supplied a value; the API
                // value alone never triggers this.
                if (mtu < 1280 || mtu > 1500) AddRecommendation(recommendations, "mtu_unusual", "warning", "MTU poco común: " + mtu, "La aplicación no lo cambiará. Confirma primero si lo exige tu ISP, VPN o router; probar valores genéricos puede causar fragmentación o fallos.");
                if (result.Mtu.WindowsApiMtu != null && result.Mtu.WindowsApiMtu.Value != mtu) AddRecommendation(recommendations, "mtu_mismatch", "info", "Dos fuentes muestran MTU distinto", "netsh informó " + mtu + " y la API de Windows " + result.Mtu.WindowsApiMtu.Value + ". Repite el diagnóstico después de desconectar VPN temporales.");
            }
            AddPingRecommendations(recommendations, result.GatewayPing, true);
            AddPingRecommendations(recommendations, result.InternetPing, false);

            int dnsFailures = result.DnsTests.Count(item => !item.Success);
            // DefaultIfEmpty(0) keeps Max from throwing when no lookup succeeded.
            long slowestSuccessfulDns = result.DnsTests.Where(item => item.Success).Select(item => item.DurationMs).DefaultIfEmpty(0).Max();
            // Requiring a non-empty list prevents "all failed" from being true with zero tests.
            // Only the two DNS failure cases offer the flush repair as an action that may run
            // automatically.
            if (dnsFailures == result.DnsTests.Count && result.DnsTests.Count > 0) AddRecommendation(recommendations, "dns_failed", "warning", "La resolución DNS falló", "Usa 'Reparar caché DNS' solo para este fallo. Si continúa, revisa el router/ISP; cambiar DNS no garantiza menor ping dentro de una partida.", "repair_flush_dns", true);
            else if (dnsFailures > 0) AddRecommendation(recommendations, "dns_partial", "warning", "Resolución DNS inestable", dnsFailures + " de " + result.DnsTests.Count + " nombres fallaron en esta muestra. Repite la prueba antes de reparar.", "repair_flush_dns", true);
            else if (slowestSuccessfulDns > 500) AddRecommendation(recommendations, "dns_slow", "info", "Una consulta DNS tardó " + slowestSuccessfulDns + " ms", "DNS afecta la búsqueda inicial de servidores, no el ping de una partida ya conectada. Repite la prueba para descartar una demora aislada.");

            if (result.PotentialBandwidthProcesses.Count > 0) AddRecommendation(recommendations, "potential_bandwidth_apps", "info", "Confirma descargas y transmisiones", "Se encontraron " + result.PotentialBandwidthProcesses.Count + " aplicaciones potenciales. La app no puede afirmar que estén transfiriendo datos: revisa sus colas y pausa solo lo necesario.");
            // The last two entries have severities "good" and "info", so they never change the
            // overall status.
            AddRecommendation(recommendations, "preserve_network_defaults", "good", "Se conservaron los valores seguros de Windows", "El diagnóstico no tocó IPv6, MTU, Nagle, TCP autotuning, RSS/offloads ni QoS. Tampoco promete que limpiar DNS mejore FPS o ping.");
            AddRecommendation(recommendations, "router_queue_note", "info", "Si el ping sube cuando alguien descarga, revisa el router", "Ese patrón suele apuntar a colas saturadas. Pausa descargas o configura SQM/QoS en un router compatible; Windows no puede arreglar automáticamente la cola del router.");
            return recommendations;
        }

        /// <summary>
        /// Adds loss, jitter and P95 advice for one ping target, with stricter limits for the local
        /// gateway. A result with no replies produces only the no-response entry.
        /// </summary>
        private static void AddPingRecommendations(List<NetworkRecommendation> recommendations, PingStatistics ping, bool localGateway)
        {
            if (ping == null || !ping.Available) return;
            string target = localGateway ? "entre la PC y el router" : "hacia Internet";
            if (ping.SamplesReceived == 0)
            {
                AddRecommendation(recommendations, localGateway ? "gateway_no_icmp" : "internet_no_icmp", localGateway ? "warning" : "info", localGateway ? "El router no respondió al ping" : "La referencia de Internet no respondió al ping", "ICMP puede estar bloqueado. Cruza este dato con DNS y con el juego antes de concluir que la conexión está caída.");
                return;
            }
            // Loss of 5 % or more is critical. With the default 10 samples, a single lost echo is
            // already 10 % and therefore critical. With 30 samples, one loss is 3.3 % and only a
            // warning.
            if (ping.LossPercent > 0) AddRecommendation(recommendations, localGateway ? "gateway_loss" : "internet_loss", ping.LossPercent >= 5 ? "critical" : "warning", "Pérdida de paquetes " + target + ": " + ping.LossPercent + "%", localGateway ? "Prueba cable Ethernet, reinicia de forma normal el router y descarta interferencia Wi-Fi antes de tocar Windows." : "Repite por cable y sin descargas. Si el router está limpio pero la pérdida continúa, consulta al ISP.");
            if (ping.JitterMs != null)
            {
                // Jitter limits are 3 ms to the gateway and 10 ms to the internet probe.
                double threshold = localGateway ? 3 : 10;
                if (ping.JitterMs.Value > threshold) AddRecommendation(recommendations, localGateway ? "gateway_jitter" : "internet_jitter", "warning", "Variación alta " + target + ": " + ping.JitterMs.Value + " ms", "La estabilidad importa más que un único ping bajo. Repite sin descargas y compara Ethernet contra Wi-Fi.");
            }
            if (ping.P95Ms != null)
            {
                // P95 limits are 12 ms to the gateway and 100 ms to the internet probe.
                double threshold = localGateway ? 12 : 100;
                if (ping.P95Ms.Value > threshold) AddRecommendation(recommendations, localGateway ? "gateway_latency" : "internet_latency", "warning", "P95 alto " + target + ": " + ping.P95Ms.Value + " ms", localGateway ? "Una latencia alta al propio router apunta a red local, Wi-Fi, cable o saturación." : "La distancia al servidor también influye. Compara con el ping que Warzone muestra durante la partida.");
            }
        }

        private static void AddRecommendation(List<NetworkRecommendation> list, string code, string severity, string title, string detail, string actionKey = null, bool automaticChangeAllowed = false)
        {
            // Skips any code already in the list, which is why each recommendation code appears at
            // most once.
            if (list.Any(item => item.Code == code)) return;
            NetworkRecommendation recommendation = new NetworkRecommendation();
            recommendation.Code = code;
            recommendation.Severity = severity;
            recommendation.Title = title;
            recommendation.Detail = detail;
            recommendation.ActionKey = actionKey;
            recommendation.AutomaticChangeAllowed = automaticChangeAllowed;
            list.Add(recommendation);
        }

        /// <summary>
        /// Reduces the recommendations to one status: "critical" if any has that severity, else
        /// "warning" if any has that one, else "ok". Only the missing adapter and packet loss of 5
        /// % or more produce critical entries.
        /// </summary>
        private static void SetOverallStatus(NetworkDiagnosticResult result)
        {
            bool hasCritical = result.Recommendations.Any(item => String.Equals(item.Severity, "critical", StringComparison.OrdinalIgnoreCase));
            bool hasWarning = result.Recommendations.Any(item => String.Equals(item.Severity, "warning", StringComparison.OrdinalIgnoreCase));
            if (hasCritical) { result.Status = "critical"; result.Summary = "La muestra encontró un problema importante de conectividad. Corrige primero la pérdida o el adaptador y vuelve a medir."; }
            else if (hasWarning) { result.Status = "warning"; result.Summary = "Hay señales que conviene revisar antes de comparar el rendimiento de Warzone."; }
            else { result.Status = "ok"; result.Summary = "No se observaron anomalías claras en esta muestra corta. Confirma el resultado durante una partida."; }
        }

        /// <summary>
        /// Prefers the first IPv4 gateway; if none parses as IPv4, it falls back to the first
        /// entry, which may be IPv6.
        /// </summary>
        private static string GetPreferredGateway(NetworkAdapterSnapshot adapter)
        {
            if (adapter == null || adapter.Gateways == null || adapter.Gateways.Count == 0) return null;
            string ipv4 = adapter.Gateways.FirstOrDefault(value => {
                IPAddress address;
                return IPAddress.TryParse(value, out address) && address.AddressFamily == AddressFamily.InterNetwork;
            });
            if (!String.IsNullOrEmpty(ipv4)) return ipv4;
            return adapter.Gateways[0];
        }

        /// <summary>
        /// Runs a program directly, without the shell or a window, and collects its output. If the
        /// program does not exit within the timeout, it is killed and ExitCode stays null with
        /// TimedOut set. A failure to launch is reported through Error. Started is set only by a
        /// successful Start call.
        /// </summary>
        internal static CommandExecutionResult RunFixedCommand(string fileName, string arguments, int timeoutMilliseconds)
        {
            CommandExecutionResult result = new CommandExecutionResult();
            StringBuilder standardOutput = new StringBuilder();
            StringBuilder standardError = new StringBuilder();
            using (ManualResetEvent outputClosed = new ManualResetEvent(false))
            using (ManualResetEvent errorClosed = new ManualResetEvent(false))
            using (Process process = new Process())
            {
                try
                {
                    process.StartInfo = new ProcessStartInfo(fileName, arguments);
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    // A null Data value marks the end of the stream; the event is then set so the
                    // waits below know the output is complete.
                    process.OutputDataReceived += (sender, args) => { if (args.Data == null) outputClosed.Set(); else lock (standardOutput) standardOutput.AppendLine(args.Data); };
                    // Output events can arrive on other threads, so each builder is locked while
                    // appending.
                    process.ErrorDataReceived += (sender, args) => { if (args.Data == null) errorClosed.Set(); else lock (standardError) standardError.AppendLine(args.Data); };
                    result.Started = process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    if (!process.WaitForExit(timeoutMilliseconds))
                    {
                        result.TimedOut = true;
                        try { process.Kill(); } catch { }
                        // Gives a killed process up to 2 s more to exit; the result of this wait
                        // is not checked.
                        process.WaitForExit(2000);
                    }
                    else result.ExitCode = process.ExitCode;
                    // WaitForExit can return before all redirected lines are delivered, so this
                    // waits up to 2 s for each stream to close before the buffers are read.
                    outputClosed.WaitOne(2000);
                    errorClosed.WaitOne(2000);
                }
                catch (Exception ex) { result.Error = ex.GetType().Name + ": " + ex.Message; }
            }
            // Read after the using block, so the output collected before an exception or timeout
            // is still returned.
            result.StandardOutput = standardOutput.ToString();
            result.StandardError = standardError.ToString();
            return result;
        }

        private static string CombineCommandText(CommandExecutionResult command)
        {
            // A null command, or missing output, yields an empty string; stderr is appended on a
            // new line only when it has content.
            if (command == null) return string.Empty;
            string output = command.StandardOutput ?? string.Empty;
            string error = command.StandardError ?? string.Empty;
            return (output + (String.IsNullOrEmpty(error) ? string.Empty : Environment.NewLine + error)).Trim();
        }

        /// <summary>
        /// Returns the SHA-256 digest of the UTF-8 bytes as 64 lowercase hex characters; null
        /// hashes the same as an empty string.
        /// </summary>
        private static string HashText(string text)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash) builder.Append(value.ToString("x2"));
                return builder.ToString();
            }
        }

        /// <summary>
        /// Null or short text is returned unchanged; longer text is cut and a marker line appended,
        /// so the result can be slightly longer than the limit.
        /// </summary>
        private static string LimitText(string text, int maximumCharacters)
        {
            if (String.IsNullOrEmpty(text) || text.Length <= maximumCharacters) return text;
            return text.Substring(0, maximumCharacters) + Environment.NewLine + "[salida recortada]";
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed, or an empty string when
        /// every value is blank.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                if (!String.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            return string.Empty;
        }

        private static string NormalizeWhitespace(string value)
        {
            // Collapses every run of whitespace to one space and trims the ends; null becomes an
            // empty string.
            return Regex.Replace(value ?? string.Empty, "\\s+", " ").Trim();
        }

        /// <summary>
        /// Exceptions thrown by the progress callback are swallowed, so a failing listener cannot
        /// abort the diagnostic.
        /// </summary>
        private static void SafeProgress(Action<string> progress, string message)
        {
            if (progress == null) return;
            try { progress(message); } catch { }
        }

        /// <summary>
        /// Outcome of RunFixedCommand. ExitCode is null after a timeout or a launch failure, and
        /// Error holds the exception text when one was caught.
        /// </summary>
        internal sealed class CommandExecutionResult
        {
            public bool Started;
            public bool TimedOut;
            public int? ExitCode;
            public string StandardOutput;
            public string StandardError;
            public string Error;
        }

        /// <summary>
        /// Result passed from the background DNS task back to MeasureDns; Addresses starts as an
        /// empty list, so Count is always safe to read.
        /// </summary>
        private sealed class DnsPayload
        {
            public bool Success;
            public string Error;
            public List<string> Addresses = new List<string>();
        }

        /// <summary>
        /// Per-name entry in the known-process table, copied into each grouped process result.
        /// </summary>
        private sealed class ProcessDescriptor
        {
            public string DisplayName;
            public string Category;
            public string Note;

            public ProcessDescriptor(string displayName, string category, string note)
            {
                DisplayName = displayName;
                Category = category;
                Note = note;
            }
        }
    }
}
