/*
 * Checks ClientPortalService against the shared PortalStandIn fixture: enrolment and restart from
 * the saved identity file, rejection of bad codes, capability gating, report delivery and answers
 * to remote-help requests. Each test builds its portal through the fixture (Fresh or Enrolled),
 * drives it through public calls, then checks what the fixture received or what was written to
 * PortalStandIn.IdentityPath. Private fields are read and overwritten by reflection to simulate an
 * expired status or a revoked token.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace WarzoneSupport.Tests
{
    /// <summary>
    /// IClassFixture makes xUnit create one PortalStandIn and pass that same instance to every test
    /// in this class.
    /// </summary>
    public class PortalTests : IClassFixture<PortalStandIn>
    {
        private readonly PortalStandIn standIn;

        public PortalTests(PortalStandIn standIn)
        {
            this.standIn = standIn;
        }

        /// <summary>
        /// GetField returns null for an unknown or renamed field, so a wrong name fails here with a
        /// NullReferenceException.
        /// </summary>
        private static void SetField(ClientPortalService portal, string name, object value)
        {
            typeof(ClientPortalService).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(portal, value);
        }

        private static Dictionary<string, object> SavedIdentity()
        {
            return Data.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(PortalStandIn.IdentityPath));
        }

        [Fact]
        public void EnrolmentKeepsOnlyTheProtectedTokenAndSurvivesARestart()
        {
            ClientPortalService portal = standIn.Fresh();
            // The code is padded and lower-case; the next asserts require it to be trimmed and
            // upper-cased to "ABCD1234".
            PortalStatus status = portal.Enroll(" abcd1234 ", new HardwareSnapshot { Cpu = "CPU de prueba" });

            Assert.True(portal.IsEnrolled);
            Assert.Equal("ABCD1234", portal.ClientCode);
            Assert.Same(status, portal.CurrentStatus);
            Assert.Equal("pending", status.status);
            Assert.Equal(60, status.pollAfterSeconds);
            // The raw token read by reflection must not appear anywhere in the identity file; only
            // its ProtectedToken form is saved.
            string token = (string)typeof(ClientPortalService).GetField("deviceToken", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(portal);
            Assert.DoesNotContain(token, File.ReadAllText(PortalStandIn.IdentityPath));
            Dictionary<string, object> saved = SavedIdentity();
            Assert.False(string.IsNullOrEmpty((string)saved["ProtectedToken"]));

            // A portal built with no arguments must rebuild its enrolment from the file alone, as
            // after a restart.
            var restarted = new ClientPortalService();
            Assert.True(restarted.IsEnrolled);
            // Compares the DeviceId saved before the restart with a fresh read, so loading the
            // identity must not rewrite it.
            Assert.Equal(saved["DeviceId"], SavedIdentity()["DeviceId"]);
            Assert.Equal(status.clientId, restarted.RefreshStatus().clientId);
        }

        [Fact]
        public void EnrolmentRefusesAMalformedCodeBeforeAnyRequestAndShowsTheServersError()
        {
            ClientPortalService portal = standIn.Fresh();

            // " abc1234 " trims to seven characters, one short of a valid code; the null
            // InnerException shows the error was raised locally, not wrapped from a failed call.
            var malformed = Assert.Throws<InvalidOperationException>(() => portal.Enroll(" abc1234 ", null));
            Assert.Equal("El código de activación no tiene el formato correcto.", malformed.Message);
            Assert.Null(malformed.InnerException);
            // A well-formed but unknown code must surface the server's own message unchanged.
            var unknown = Assert.Throws<InvalidOperationException>(() => portal.Enroll("ZZZZ9999", null));
            Assert.Equal("El código de invitación no existe o ya expiró.", unknown.Message);
            Assert.False(portal.IsEnrolled);
        }

        [Fact]
        public void CapabilitiesAreAllowedOnlyWhileAFreshApprovedStatusListsThem()
        {
            ClientPortalService portal = standIn.Fresh();
            Assert.False(portal.Allows(ClientPortalService.RepairNetwork));
            portal.Enroll("ESTADO01", null);
            // Enrolment alone leaves the status pending, so nothing is allowed yet.
            Assert.False(portal.Allows(ClientPortalService.RepairNetwork));

            standIn.Control("/control/approve", new { clientId = portal.CurrentStatus.clientId, capabilities = new[] { ClientPortalService.RepairNetwork } });
            Assert.True(portal.RefreshStatus().approved);
            // The literal must match the approved RepairNetwork entry under the comparison Allows
            // uses.
            Assert.True(portal.Allows("OPTIMIZATION.NETWORK"));
            Assert.False(portal.Allows(ClientPortalService.RemoteAssistance));

            // Backdating the last refresh by six minutes must make the status stale, so the same
            // capability is refused.
            SetField(portal, "lastStatusUtc", DateTime.UtcNow.AddMinutes(-6));
            Assert.False(portal.Allows(ClientPortalService.RepairNetwork));
            // PortalStatus.Allows also refuses a listed capability when approved is false; the
            // collection initializer adds to a capabilities list the type must already create.
            Assert.False(new PortalStatus { approved = false, capabilities = { ClientPortalService.RepairNetwork } }.Allows(ClientPortalService.RepairNetwork));

            // A token the server does not know must make RefreshStatus throw the authorization
            // message.
            SetField(portal, "deviceToken", "token-desconocido");
            var refused = Assert.Throws<InvalidOperationException>(() => portal.RefreshStatus());
            Assert.Equal("La autorización de esta PC ya no es válida.", refused.Message);
        }

        [Fact]
        public void ReportsReachThePortalOnlyOnceEnrolled()
        {
            ClientPortalService portal = standIn.Fresh();
            // Sent before enrolment, this event must be dropped without an exception; the assert
            // on byKind.Keys confirms it never arrives.
            portal.ReportEvent("antes-del-registro", "No debe enviarse.", null);
            portal.Enroll("REPORTE1", null);
            string client = portal.CurrentStatus.clientId;
            string folder = Repo.NewFolder();
            // Only min.png exists, so one local capture is counted and the missing max.png leaves
            // maximumCaptureElapsedSeconds null.
            File.WriteAllText(Path.Combine(folder, "min.png"), "");

            portal.ReportHardware(new HardwareSnapshot { Cpu = "CPU de prueba", Gpus = { new GpuDevice { Name = "GPU de prueba", Vendor = "NVIDIA" } } });
            portal.ReportNetwork(new NetworkDiagnosticResult { Status = "ok", Summary = "Sin anomalías." });
            portal.ReportBenchmark(new BenchmarkSummary { AverageFps = 144, MinScreenshotPath = Path.Combine(folder, "min.png"), MaxScreenshotPath = Path.Combine(folder, "max.png") }, true);
            portal.ReportOptimization(new OptimizationResult { ChangedCount = 2, VerifiedCount = 1, Actions = new List<ActionExecution> { new ActionExecution { Id = "power_plan", Changed = true } } });
            portal.ReportEvent("network-repair", "Reparación de DNS", new Dictionary<string, object> { { "success", true } });

            // Reports arrive asynchronously, so this polls for up to ten seconds; exactly five
            // means the early event was not sent.
            Assert.True(Repo.WaitFor(() => standIn.Received("reports", client).Count == 5));
            // ToDictionary throws on a repeated kind, so each of the five kinds must appear
            // exactly once.
            Dictionary<string, Dictionary<string, object>> byKind = standIn.Received("reports", client).ToDictionary(item => (string)item["kind"]);
            Assert.DoesNotContain("antes-del-registro", byKind.Keys);
            var hardware = (Dictionary<string, object>)byKind["hardware"]["summary"];
            Assert.Equal("CPU de prueba", hardware["cpu"]);
            Assert.Equal("NVIDIA", ((Dictionary<string, object>)((IList)hardware["gpus"])[0])["vendor"]);
            // The network summary message is built from Status, so "ok" becomes "Diagnóstico de
            // red: ok".
            Assert.Equal("Diagnóstico de red: ok", ((Dictionary<string, object>)byKind["network"]["summary"])["message"]);
            var benchmark = (Dictionary<string, object>)byKind["benchmark"]["payload"];
            Assert.Equal("after", benchmark["phase"]);
            // The boxed value must be an int for Equal(1, ...) to pass, so the JSON reader must
            // return whole numbers as int.
            Assert.Equal(1, benchmark["localCaptureCount"]);
            Assert.Null(benchmark["maximumCaptureElapsedSeconds"]);
            var optimization = (Dictionary<string, object>)byKind["optimization"]["payload"];
            Assert.Equal(2, optimization["changedCount"]);
            Assert.Equal("power_plan", ((Dictionary<string, object>)((IList)optimization["actions"])[0])["id"]);
            Assert.Equal(true, ((Dictionary<string, object>)byKind["network-repair"]["payload"])["success"]);
        }

        [Fact]
        public void RemoteHelpIsAcceptedOnlyByAnExplicitAnswer()
        {
            ClientPortalService portal = standIn.Enrolled("REMOTO01");
            string client = portal.CurrentStatus.clientId;
            // The control call creates a pending request and returns its id, which the next
            // refresh must expose.
            string first = (string)standIn.Control("/control/remote-request", new { clientId = client, reason = "Revisar FPS", requestedBy = "Soporte" })["requestId"];
            Assert.Equal(first, portal.RefreshStatus().remoteRequest.requestId);
            portal.RespondRemote(first, "ACCEPTED");
            string second = (string)standIn.Control("/control/remote-request", new { clientId = client, reason = "Revisar red", requestedBy = "Soporte" })["requestId"];
            // Only an accepted answer, matched regardless of case as "ACCEPTED" shows, counts; any
            // other word such as "quizá" is recorded as declined.
            portal.RespondRemote(second, "quizá");

            // The sequence comparison also requires responses to be recorded in the order they
            // were sent.
            Assert.Equal(new[] { first + " accepted", second + " declined" },
                standIn.Received("remoteResponses", client).Select(item => item["requestId"] + " " + item["decision"]));
            // A 100000-character request id must exceed the report size limit and be refused with
            // that message.
            var oversized = Assert.Throws<InvalidOperationException>(() => portal.RespondRemote(new string('x', 100000), "accepted"));
            Assert.Equal("El reporte supera el tamaño seguro permitido.", oversized.Message);
        }
    }
}
