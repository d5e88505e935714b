/*
 * Links this PC to a remote portal and keeps its authorization current. Enroll trades an
 * invitation code for a device token, and RefreshStatus pulls the approval flag and capability
 * list; Allows answers from that cached status only while it is at most five minutes old. The
 * device id, client id and DPAPI-protected token are kept in a JSON identity file, which the
 * constructor loads and each identity change rewrites. The report methods turn hardware,
 * benchmark, network and optimization results into bounded, sanitized dictionaries and post them
 * on the thread pool once the PC is enrolled. Every HTTP call goes through SendJson, and one lock
 * guards identity, token and cached status while the network calls run outside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace WarzoneSupport
{
    /// <summary>
    /// Details of a pending remote request, carried inside a status response; expiresAt stays a
    /// string and nothing here parses it.
    /// </summary>
    public sealed class PortalRemoteRequest
    {
        public string requestId { get; set; }
        public string reason { get; set; }
        public string requestedBy { get; set; }
        public string expiresAt { get; set; }
    }

    /// <summary>
    /// Authorization state filled from the server's JSON by both enrollment and status calls; the
    /// service caches one instance of it as CurrentStatus.
    /// </summary>
    public class PortalStatus
    {
        public string clientId { get; set; }
        public string clientCode { get; set; }
        public string displayName { get; set; }
        public string status { get; set; }

        /// <summary>
        /// Confirmación independiente del servidor. Sin ella no hay permiso local.
        /// </summary>
        public bool approved { get; set; }
        public List<string> capabilities { get; set; }
        public string lastSeenAt { get; set; }
        public PortalRemoteRequest remoteRequest { get; set; }
        /// <summary>
        /// Only a status copied from an enrollment response has zero or negative values replaced
        /// with 60; a status from RefreshStatus keeps whatever value it arrived with.
        /// </summary>
        public int pollAfterSeconds { get; set; }

        /// <summary>
        /// Starts with an empty list; because the property is settable, Allows still checks for
        /// null.
        /// </summary>
        public PortalStatus()
        {
            capabilities = new List<string>();
        }

        /// <summary>
        /// Needs the approved flag and a case-insensitive match in the list, so
        /// "OPTIMIZATION.NETWORK" matches "optimization.network", while a listed capability with
        /// approved false gives false.
        /// </summary>
        public bool Allows(string capability)
        {
            return approved && capabilities != null &&
                capabilities.Any(x => string.Equals(x, capability, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Only Enroll reads this type; CopyStatus drops deviceToken so the cached status never carries
    /// it.
    /// </summary>
    internal sealed class PortalEnrollResponse : PortalStatus
    {
        public string deviceToken { get; set; }
    }

    /// <summary>
    /// Persisted at identityPath through Data.SaveJson and read back in LoadIdentity.
    /// </summary>
    internal sealed class PortalIdentityFile
    {
        /// <summary>
        /// Set to 1 on every EnsureDeviceIdentity call, whatever the file held.
        /// </summary>
        public int SchemaVersion { get; set; }
        public string DeviceId { get; set; }
        public string ClientId { get; set; }
        public string ClientCode { get; set; }

        /// <summary>
        /// Token opaco de dispositivo protegido por Windows DPAPI para el
        /// usuario actual. No se escribe en texto plano.
        /// </summary>
        public string ProtectedToken { get; set; }
    }

    /// <summary>
    /// Read only from error bodies of non-401 responses; its text becomes the exception message.
    /// </summary>
    internal sealed class PortalErrorResponse
    {
        public string error { get; set; }
    }

    public sealed class ClientPortalService
    {
        /// <summary>
        /// Capability names passed to Allows; they have to equal the server's strings apart from
        /// letter case.
        /// </summary>
        public const string OptimizeWindows = "optimization.windows";
        public const string RepairNetwork = "optimization.network";
        public const string ApplyWarzoneProfile = "optimization.warzone";
        public const string RemoteAssistance = "visible-help.respond";

        // Solamente endpoint estable. No se acepta una URL configurable en el
        // expediente local: evita redirigir tokens de dispositivo.
        private const string ApiBase = "https://melmeza.example";
        /// <summary>
        /// Response limit of 524,288 decoded characters, checked by ReadBounded while reading; the
        /// request limit below is 98,304 UTF-8 bytes, checked before the body is written.
        /// </summary>
        private const int MaximumResponseCharacters = 512 * 1024;
        private const int MaximumRequestBytes = 96 * 1024;

        // Entropy fija del producto, no secreto. La defensa principal es DPAPI
        // CurrentUser de Windows: el token solo puede abrirse en este usuario.
        private static readonly byte[] TokenEntropy = Encoding.UTF8.GetBytes("MelmeZa.DeviceToken.v1");

        /// <summary>
        /// Guards identity, deviceToken, currentStatus and lastStatusUtc; file writes in
        /// SaveIdentity also happen under it.
        /// </summary>
        private readonly object sync = new object();
        private readonly string identityPath = Path.Combine(Data.Root, "client-identity.json");
        private PortalIdentityFile identity;
        /// <summary>
        /// Empty means not enrolled; the clear token lives only in memory and reaches the disk only
        /// DPAPI-protected.
        /// </summary>
        private string deviceToken = "";
        private PortalStatus currentStatus;
        /// <summary>
        /// MinValue makes Allows return false until a first enrollment or status refresh succeeds.
        /// </summary>
        private DateTime lastStatusUtc = DateTime.MinValue;

        public ClientPortalService()
        {
            // Adds TLS 1.2 to the process-wide protocol set without removing others; a platform
            // that rejects the flag is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            LoadIdentity();
        }

        /// <summary>
        /// A device id alone, which LoadIdentity always creates, does not count; both a client id
        /// and a token are needed.
        /// </summary>
        public bool IsEnrolled
        {
            get
            {
                lock (sync) return identity != null && !string.IsNullOrWhiteSpace(identity.ClientId) && !string.IsNullOrWhiteSpace(deviceToken);
            }
        }

        public string ClientCode
        {
            get { lock (sync) return identity == null ? "" : identity.ClientCode ?? ""; }
        }

        public PortalStatus CurrentStatus
        {
            // Returns the shared object, not a copy; a later enrollment or refresh swaps in a new
            // reference rather than changing this one.
            get { lock (sync) return currentStatus; }
        }

        public bool Allows(string capability)
        {
            lock (sync)
            {
                // Stale status denies everything: refreshed six minutes ago gives a TotalMinutes
                // of 6, above 5, so the result is false even for an approved capability.
                return currentStatus != null && DateTime.UtcNow.Subtract(lastStatusUtc).TotalMinutes <= 5 &&
                    currentStatus.Allows(capability);
            }
        }

        public PortalStatus Enroll(string invitationCode, HardwareSnapshot hardware)
        {
            // Trims and upper-cases before the length check, so " ab12cd34 " becomes "AB12CD34",
            // which at 8 characters passes, while a null code becomes "" and fails.
            string code = (invitationCode ?? "").Trim().ToUpperInvariant();
            if (code.Length < 8 || code.Length > 40) throw new InvalidOperationException("El código de activación no tiene el formato correcto.");

            PortalIdentityFile current;
            // The device id is created and saved before the network call, so a failed attempt
            // followed by a retry sends the same deviceId.
            lock (sync)
            {
                EnsureDeviceIdentity();
                current = identity;
            }

            var body = new Dictionary<string, object>();
            body["code"] = code;
            body["deviceId"] = current.DeviceId;
            body["appVersion"] = "2.2.0";
            // An empty token is passed below, so SendJson sends no Authorization header and the
            // invitation code alone authorizes the request.
            body["diagnostic"] = BuildHardwareDiagnostic(hardware);
            // Primera vez: sin device token, porque el código autoriza
            // crear uno nuevo.
            var response = SendJson<PortalEnrollResponse>(
                "POST",
                "/api/client/enroll",
                body,
                "");

            // On this throw the stored client id and token stay as they were; only the device id
            // saved above has been written.
            if (response == null || string.IsNullOrWhiteSpace(response.clientId) || string.IsNullOrWhiteSpace(response.deviceToken))
                throw new InvalidOperationException("El servidor no devolvió una activación válida.");

            // SaveIdentity runs after deviceToken is set, so the new token is DPAPI-protected into
            // the file in the same step.
            lock (sync)
            {
                identity.ClientId = response.clientId;
                identity.ClientCode = response.clientCode ?? "";
                deviceToken = response.deviceToken;
                SaveIdentity();
                // The cached status is a PortalStatus copy, so the returned object exposes no
                // deviceToken, and a missing poll interval becomes 60.
                currentStatus = CopyStatus(response);
                lastStatusUtc = DateTime.UtcNow;
                return currentStatus;
            }
        }

        public PortalStatus RefreshStatus()
        {
            // The token is read under the lock, but the request runs outside it, so other callers
            // are not blocked for up to the 15-second timeout.
            string token = RequireToken();
            PortalStatus response = SendJson<PortalStatus>("GET", "/api/client/status", null, token);
            if (response == null) throw new InvalidOperationException("No se recibió el estado de autorización.");
            lock (sync)
            {
                currentStatus = response;
                lastStatusUtc = DateTime.UtcNow;
                // A blank client code from the server keeps the stored one, and the file is
                // rewritten only when a code is present.
                if (identity != null && !string.IsNullOrWhiteSpace(response.clientCode))
                {
                    identity.ClientCode = response.clientCode;
                    SaveIdentity();
                }
                return currentStatus;
            }
        }

        /// <summary>
        /// Sent only if enrolled; otherwise the report is dropped without error.
        /// </summary>
        public void ReportHardware(HardwareSnapshot hardware)
        {
            QueueReport("hardware", "Chequeo inicial del equipo", BuildHardwareDiagnostic(hardware));
        }

        public void ReportBenchmark(BenchmarkSummary summary, bool after)
        {
            if (summary == null) return;

            // Las capturas quedan en el equipo; el portal recibe solamente
            // métricas acotadas y la presencia de las capturas.
            var payload = new Dictionary<string, object>();
            payload["phase"] = after ? "after" : "before";
            payload["durationSeconds"] = summary.CaptureDurationSeconds;
            payload["framesAnalyzed"] = summary.FramesAnalyzed;
            payload["averageFps"] = summary.AverageFps;
            payload["medianFps"] = summary.MedianFps;
            payload["minFps"] = summary.MinFps;
            payload["maxFps"] = summary.MaxFps;
            payload["onePercentLowFps"] = summary.OnePercentLowFps;
            payload["pointOnePercentLowFps"] = summary.PointOnePercentLowFps;
            payload["averageFrametimeMs"] = summary.AverageFrametimeMs;
            payload["p95FrametimeMs"] = summary.P95FrametimeMs;
            payload["p99FrametimeMs"] = summary.P99FrametimeMs;
            payload["stutterCount"] = summary.StutterCount;
            payload["averageCpuPercent"] = summary.AverageCpuPercent;
            payload["peakCpuPercent"] = summary.PeakCpuPercent;
            payload["averageRamPercent"] = summary.AverageRamPercent;
            payload["peakRamPercent"] = summary.PeakRamPercent;
            payload["averageGpuPercent"] = summary.AverageGpuPercent;
            payload["peakGpuPercent"] = summary.PeakGpuPercent;
            payload["averageGpuTemperature"] = summary.AverageGpuTemperature;
            payload["maxGpuTemperature"] = summary.MaxGpuTemperature;
            payload["averageVramUsedMb"] = summary.AverageVramUsedMb;
            payload["peakVramUsedMb"] = summary.PeakVramUsedMb;
            payload["vramTotalMb"] = summary.VramTotalMb;

            // Each availability property checks the disk when read, so the values sent reflect the
            // files present at this moment.
            var captureEvidence = BenchmarkHistory.GetCaptureEvidence(summary);
            payload["capturesLocalOnly"] = true;
            payload["averageFpsIsNumericOnly"] = true;
            payload["minimumCaptureAvailable"] = captureEvidence.MinimumAvailable;
            payload["maximumCaptureAvailable"] = captureEvidence.MaximumAvailable;
            payload["summaryEvidenceAvailable"] = captureEvidence.SummaryAvailable;
            // Counts only the minimum and maximum captures, from 0 to 2; with only the minimum
            // file present it is 1, and the summary file does not count.
            payload["localCaptureCount"] =
                (captureEvidence.MinimumAvailable ? 1 : 0) +
                (captureEvidence.MaximumAvailable ? 1 : 0);
            payload["captureFpsWindowSeconds"] = summary.FpsWindowSeconds;
            // Si la captura mínima o máxima no está disponible, se envía null
            // en lugar de su tiempo transcurrido.
            payload["minimumCaptureElapsedSeconds"] =
                captureEvidence.MinimumAvailable ? (object)summary.MinFpsElapsedSeconds : null;
            payload["maximumCaptureElapsedSeconds"] =
                captureEvidence.MaximumAvailable ? (object)summary.MaxFpsElapsedSeconds : null;
            // Only whether a warning exists is sent, never its text.
            payload["captureWarningPresent"] = !string.IsNullOrWhiteSpace(summary.ScreenshotWarning);

            QueueReport("benchmark", "Medición de FPS " + (after ? "después" : "antes"), payload);
        }

        public void ReportNetwork(NetworkDiagnosticResult result)
        {
            if (result == null) return;
            var payload = new Dictionary<string, object>();
            payload["status"] = SafeText(result.Status, 40);
            payload["summary"] = SafeText(result.Summary, 240);
            payload["elapsedMilliseconds"] = result.ElapsedMilliseconds;
            if (result.ActiveAdapter != null)
            {
                payload["adapterType"] = SafeText(result.ActiveAdapter.InterfaceType, 40);
                payload["linkSpeedMbps"] = result.ActiveAdapter.LinkSpeedMbps;
                payload["dhcpEnabled"] = result.ActiveAdapter.DhcpEnabled;
            }
            // The netsh value wins; the Windows API value is used only when netsh gave null.
            if (result.Mtu != null) payload["mtu"] = result.Mtu.NetshMtu ?? result.Mtu.WindowsApiMtu;
            payload["gateway"] = SafePing(result.GatewayPing);
            payload["internet"] = SafePing(result.InternetPing);
            // At most 20 recommendations, each reduced to three truncated text fields; a null list
            // yields an empty array.
            payload["recommendations"] = (result.Recommendations ?? new List<NetworkRecommendation>())
                .Take(20).Select(x => new Dictionary<string, object>{
                    {"code", SafeText(x.Code, 60)}, {"severity", SafeText(x.Severity, 20)}, {"title", SafeText(x.Title, 120)}
                }).ToList();
            QueueReport("network", "Diagnóstico de red: " + SafeText(result.Status, 40), payload);
        }

        public void ReportOptimization(OptimizationResult result)
        {
            if (result == null) return;
            var payload = new Dictionary<string, object>();
            payload["success"] = result.Success;
            payload["changedCount"] = result.ChangedCount;
            payload["verifiedCount"] = result.VerifiedCount;
            payload["restartRequired"] = result.RestartRequired;
            // Each action keeps only its id and two flags; a payload larger than the request limit
            // fails in SendJson and is only logged, because it runs queued.
            payload["actions"] = (result.Actions ?? new List<ActionExecution>()).Select(x => new Dictionary<string, object>{
                {"id", SafeText(x.Id, 60)}, {"changed", x.Changed}, {"verified", x.Verified}
            }).ToList();
            QueueReport("optimization", "Optimización: " + result.ChangedCount + " cambios, " + result.VerifiedCount + " verificados", payload);
        }

        public void ReportEvent(string kind, string summary, Dictionary<string, object> payload)
        {
            QueueReport(kind, summary, payload ?? new Dictionary<string, object>());
        }

        public void RespondRemote(string requestId, string decision)
        {
            // Only "accepted", in any letter case, counts as acceptance; null, empty or any other
            // word is sent as "declined".
            string normalized = string.Equals(decision, "accepted", StringComparison.OrdinalIgnoreCase) ? "accepted" : "declined";
            var body = new Dictionary<string, object>();
            body["requestId"] = requestId ?? "";
            body["decision"] = normalized;
            // Unlike the reports, this call is synchronous, throws when not enrolled, and ignores
            // the response body.
            SendJson<Dictionary<string, object>>("POST", "/api/client/remote-response", body, RequireToken());
        }

        private void QueueReport(string kind, string summary, Dictionary<string, object> payload)
        {
            // The enrollment check happens once, on the caller's thread; the worker calls
            // RequireToken again and logs any failure.
            if (!IsEnrolled) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    var body = new Dictionary<string, object>();
                    body["kind"] = SafeText(kind, 40);
                    body["schemaVersion"] = 1;
                    // Hardware reports use the whole diagnostic as their summary; every other kind
                    // sends only a one-line message of at most 240 characters.
                    body["summary"] = kind == "hardware" ? (payload ?? new Dictionary<string, object>()) : new Dictionary<string, object>
                    {
                        {"message", SafeText(summary, 240)}
                    };
                    body["payload"] = payload ?? new Dictionary<string, object>();
                    // A fresh 32-hex-digit key per queued report, so resending the same body
                    // object would reuse its key while a new call gets a new one.
                    body["idempotencyKey"] = Guid.NewGuid().ToString("N");
                    SendJson<Dictionary<string, object>>("POST", "/api/client/reports", body, RequireToken());
                }
                catch (Exception ex)
                {
                    // Failures never reach the caller of the Report methods; only this log line
                    // records them.
                    Data.Log("PORTAL", "No se pudo sincronizar reporte: " + SafeText(ex.Message, 180));
                }
            });
        }

        private Dictionary<string, object> BuildHardwareDiagnostic(HardwareSnapshot hardware)
        {
            var result = new Dictionary<string, object>();
            result["schemaVersion"] = 1;
            // A null snapshot still yields a complete record with placeholder values, so the
            // server always receives the same keys.
            result["windows"] = hardware == null ? "Windows" : SafeText(hardware.Windows, 180);
            result["cpu"] = hardware == null ? "No detectado" : SafeText(hardware.Cpu, 180);
            result["physicalCores"] = hardware == null ? 0 : hardware.PhysicalCores;
            // Without a snapshot the logical core count comes from the running process instead of
            // 0.
            result["logicalCores"] = hardware == null ? Environment.ProcessorCount : hardware.LogicalCores;
            result["ramGb"] = hardware == null ? 0 : hardware.MemoryGb;
            result["isLaptop"] = hardware != null && hardware.IsLaptop;
            result["isAdmin"] = hardware != null && hardware.IsAdmin;
            result["gameDetected"] = hardware != null && !string.IsNullOrWhiteSpace(hardware.GamePath);
            var gpus = new List<Dictionary<string, object>>();
            if (hardware != null && hardware.Gpus != null)
            {
                // At most six GPUs are sent, each with text fields truncated.
                foreach (GpuDevice gpu in hardware.Gpus.Take(6))
                    gpus.Add(new Dictionary<string, object>{
                        {"name", SafeText(gpu.Name, 160)}, {"vendor", SafeText(gpu.Vendor, 20)}, {"driverVersion", SafeText(gpu.DriverVersion, 80)},
                        {"displayMode", SafeText(gpu.DisplayMode, 80)}, {"refreshRate", gpu.RefreshRate}
                    });
            }
            result["gpus"] = gpus;
            return result;
        }

        private Dictionary<string, object> SafePing(PingStatistics ping)
        {
            var result = new Dictionary<string, object>();
            // A null ping produces just available=false, with no sample or timing keys.
            if (ping == null) { result["available"] = false; return result; }
            result["available"] = ping.Available;
            result["samplesSent"] = ping.SamplesSent;
            result["samplesReceived"] = ping.SamplesReceived;
            result["lossPercent"] = ping.LossPercent;
            result["minimumMs"] = ping.MinimumMs;
            result["averageMs"] = ping.AverageMs;
            result["medianMs"] = ping.MedianMs;
            result["p95Ms"] = ping.P95Ms;
            result["maximumMs"] = ping.MaximumMs;
            result["jitterMs"] = ping.JitterMs;
            return result;
        }

        private string RequireToken()
        {
            lock (sync)
            {
                // Same test as IsEnrolled, but it throws so authenticated calls stop before any
                // request is built.
                if (identity == null || string.IsNullOrWhiteSpace(identity.ClientId) || string.IsNullOrWhiteSpace(deviceToken))
                    throw new InvalidOperationException("Esta PC todavía no está registrada.");
                return deviceToken;
            }
        }

        private void EnsureDeviceIdentity()
        {
            if (identity == null) identity = new PortalIdentityFile();
            // An existing device id is never replaced; a new one is 32 hex digits with no dashes.
            if (string.IsNullOrWhiteSpace(identity.DeviceId)) identity.DeviceId = Guid.NewGuid().ToString("N");
            identity.SchemaVersion = 1;
            // Writes the file on every call, including the call made at load time.
            SaveIdentity();
        }

        private void LoadIdentity()
        {
            lock (sync)
            {
                try
                {
                    // A missing file, or JSON that parses to null, leaves a fresh identity with no
                    // client id.
                    if (File.Exists(identityPath)) identity = Data.Json.Deserialize<PortalIdentityFile>(File.ReadAllText(identityPath, Encoding.UTF8));
                    if (identity == null) identity = new PortalIdentityFile();
                    if (!string.IsNullOrWhiteSpace(identity.ProtectedToken))
                    {
                        byte[] encrypted = Convert.FromBase64String(identity.ProtectedToken);
                        // Only the same Windows user can unprotect the token; a file copied to
                        // another account throws here and falls into the reset below.
                        byte[] clear = ProtectedData.Unprotect(encrypted, TokenEntropy, DataProtectionScope.CurrentUser);
                        deviceToken = Encoding.UTF8.GetString(clear);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in reading, JSON, Base64 or DPAPI discards the whole identity,
                    // including the client id, so the PC must enroll again.
                    Data.Log("PORTAL", "La identidad local no pudo abrirse: " + SafeText(ex.Message, 160));
                    identity = new PortalIdentityFile();
                    deviceToken = "";
                }
                // Runs after both success and reset, so a device id always exists and the file is
                // rewritten with it.
                EnsureDeviceIdentity();
            }
        }

        private void SaveIdentity()
        {
            if (identity == null) return;
            // With no token in memory the stored ProtectedToken is left as it is rather than
            // cleared.
            if (!string.IsNullOrWhiteSpace(deviceToken))
            {
                byte[] clear = Encoding.UTF8.GetBytes(deviceToken);
                byte[] encrypted = ProtectedData.Protect(clear, TokenEntropy, DataProtectionScope.CurrentUser);
                identity.ProtectedToken = Convert.ToBase64String(encrypted);
            }
            Data.SaveJson(identityPath, identity);
        }

        private static PortalStatus CopyStatus(PortalEnrollResponse response)
        {
            // Copies field by field into a base PortalStatus; a null capability list becomes
            // empty, and a poll interval of 0 or -5 becomes 60 while 30 stays 30.
            return new PortalStatus
            {
                clientId = response.clientId,
                clientCode = response.clientCode,
                displayName = response.displayName,
                status = response.status,
                approved = response.approved,
                capabilities = response.capabilities ?? new List<string>(),
                lastSeenAt = response.lastSeenAt,
                remoteRequest = response.remoteRequest,
                pollAfterSeconds = response.pollAfterSeconds <= 0 ? 60 : response.pollAfterSeconds
            };
        }

        private T SendJson<T>(string method, string path, object body, string token)
        {
            var request = (HttpWebRequest)WebRequest.Create(ApiBase + path);
            request.Method = method;
            request.Accept = "application/json";
            request.ContentType = "application/json; charset=utf-8";
            request.UserAgent = "MelmeZa/2.2.0";
            // Both the wait for a response and each stream read or write give up after 15 seconds.
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // Each call opens its own connection and closes it afterwards.
            request.KeepAlive = false;
            if (!string.IsNullOrWhiteSpace(token)) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;

            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(Data.Json.Serialize(body));
                // The size is checked after serialization but before the request stream is opened,
                // so an oversized body is never partly sent.
                if (bytes.Length > MaximumRequestBytes) throw new InvalidOperationException("El reporte supera el tamaño seguro permitido.");
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    string text = ReadBounded(response);
                    // An empty or blank body gives default(T), null for these classes, which
                    // Enroll and RefreshStatus treat as an invalid reply.
                    if (string.IsNullOrWhiteSpace(text)) return default(T);
                    return Data.Json.Deserialize<T>(text);
                }
            }
            catch (WebException ex)
            {
                var errorResponse = ex.Response as HttpWebResponse;
                string message = "No se pudo comunicar con Machete.";
                if (errorResponse != null)
                {
                    // A 401 gets a fixed message and its body is not read.
                    if (errorResponse.StatusCode == HttpStatusCode.Unauthorized) message = "La autorización de esta PC ya no es válida.";
                    else
                    {
                        try
                        {
                            string text = ReadBounded(errorResponse);
                            var parsed = Data.Json.Deserialize<PortalErrorResponse>(text);
                            // The server's own error text replaces the generic message only when
                            // it parses and is not blank; any parsing failure keeps the generic
                            // text.
                            if (parsed != null && !string.IsNullOrWhiteSpace(parsed.error)) message = SafeText(parsed.error, 240);
                        }
                        catch { }
                    }
                }
                // The error response holds its connection until it is closed, whatever the status.
                if (errorResponse != null) errorResponse.Close();
                // Every HTTP failure reaches callers as InvalidOperationException with the
                // WebException kept as the inner exception.
                throw new InvalidOperationException(message, ex);
            }
        }

        /// <summary>
        /// Reads 4096 characters at a time, honouring a byte-order mark and otherwise decoding
        /// UTF-8; a null stream reads as an empty string.
        /// </summary>
        private static string ReadBounded(HttpWebResponse response)
        {
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream ?? Stream.Null, Encoding.UTF8, true, 4096))
            {
                char[] buffer = new char[4096];
                StringBuilder builder = new StringBuilder();
                int read;
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    builder.Append(buffer, 0, read);
                    // The check follows each append, so the text can exceed the limit by at most
                    // one chunk before the throw; this InvalidDataException is not a WebException
                    // and reaches SendJson's caller unwrapped on success paths.
                    if (builder.Length > MaximumResponseCharacters) throw new InvalidDataException("La respuesta del servidor es demasiado grande.");
                }
                return builder.ToString();
            }
        }

        private static string SafeText(string value, int max)
        {
            // Line breaks become spaces before trimming and truncation, so " a\r\nb " with max 3
            // becomes "a  b", which is then cut to "a  "; null becomes "".
            string text = (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (text.Length > max) return text.Substring(0, max);
            return text;
        }
    }
}
