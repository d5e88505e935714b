using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace WarzoneSupport
{
    /// <summary>
    /// The main window: live dials, the game line, the network diagnosis and DNS repair, and the
    /// support portal (enrolment, status and remote help). Slow work runs on pool threads and
    /// comes back through BeginInvoke, so the window never blocks; errors are shown, not thrown.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private static readonly Color Back = Color.FromArgb(8, 10, 9);
        private static readonly Color Card = Color.FromArgb(13, 15, 14);
        private static readonly Color Muted = Color.FromArgb(140, 146, 141);
        private static readonly Color Accent = Color.FromArgb(91, 213, 28);

        private readonly ClientPortalService portal = new ClientPortalService();
        private readonly HardwareSnapshot hardware = HardwareInspector.Capture();
        private readonly MetricGauge cpuGauge = Gauge("CPU", "%");
        private readonly MetricGauge ramGauge = Gauge("RAM", "%");
        private readonly MetricGauge gpuGauge = Gauge("GPU", "%");
        private readonly MetricGauge temperatureGauge = Gauge("TEMP. GPU", "°C");
        private readonly MetricGauge vramGauge = Gauge("VRAM", "GB");
        private readonly Label gameLabel = Line();
        private readonly Label portalLabel = Line();
        private readonly TextBox codeBox = new TextBox { Width = 160, BackColor = Card, ForeColor = Color.White };
        private readonly TextBox output = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Card, ForeColor = Color.White };
        private readonly System.Windows.Forms.Timer metricsTimer = new System.Windows.Forms.Timer { Interval = 3000 };
        private readonly System.Windows.Forms.Timer statusTimer = new System.Windows.Forms.Timer();
        private int sampling;
        private string askedRequestId;

        public MainForm()
        {
            Text = "Soporte Warzone";
            BackColor = Back;
            ForeColor = Color.White;
            ClientSize = new Size(900, 620);

            var gauges = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 150, BackColor = Back };
            gauges.Controls.AddRange(new Control[] { cpuGauge, ramGauge, gpuGauge, temperatureGauge, vramGauge });
            var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, BackColor = Back };
            actions.Controls.Add(ActionButton("Abrir panel de la GPU", (s, e) => GameLocator.OpenGpuPanel(hardware.Gpus.Count > 0 ? hardware.Gpus[0].Vendor : "")));
            actions.Controls.Add(ActionButton("Diagnosticar red", DiagnoseNetwork));
            actions.Controls.Add(ActionButton("Reparar caché DNS", RepairDns));
            actions.Controls.Add(new Label { Text = "Código de invitación:", AutoSize = true, ForeColor = Muted, Margin = new Padding(12, 9, 0, 0) });
            actions.Controls.Add(codeBox);
            actions.Controls.Add(ActionButton("Registrar PC", Enroll));
            // Docked controls are laid out from the last added, so the fill goes first.
            Controls.AddRange(new Control[] { output, portalLabel, actions, gameLabel, gauges });

            ShowGame(GameLocator.IsWarzoneRunning());
            portalLabel.Text = portal.IsEnrolled ? "Portal: consultando el estado..." : "Portal: esta PC no está registrada.";
            metricsTimer.Tick += (s, e) => SampleMetrics();
            statusTimer.Tick += (s, e) => { statusTimer.Stop(); RefreshStatus(); };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Started once the window has its handle, so the results can come back to it.
            metricsTimer.Start();
            SampleMetrics();
            if (portal.IsEnrolled) RefreshStatus();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            metricsTimer.Stop();
            statusTimer.Stop();
            MetricsMonitor.Dispose();
            base.OnFormClosed(e);
        }

        private static MetricGauge Gauge(string caption, string unit)
        {
            return new MetricGauge { Caption = caption, Unit = unit, Size = new Size(165, 140) };
        }

        private static Label Line()
        {
            return new Label { Dock = DockStyle.Top, Height = 26, ForeColor = Muted, Padding = new Padding(8, 6, 0, 0) };
        }

        private static Button ActionButton(string text, EventHandler click)
        {
            var button = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = Accent, BackColor = Card };
            button.Click += click;
            return button;
        }

        private void SampleMetrics()
        {
            // A sample that is still running is not started twice.
            if (Interlocked.Exchange(ref sampling, 1) == 1) return;
            RunInBackground(() => Tuple.Create(MetricsMonitor.SampleNow(), GameLocator.IsWarzoneRunning()), sample =>
            {
                LiveMetrics metrics = sample.Item1;
                cpuGauge.SetMetric(metrics.CpuPercent, null);
                ramGauge.SetMetric(metrics.RamPercent, null);
                string state = (metrics.GpuClockMhz.HasValue ? metrics.GpuClockMhz.Value.ToString("0") + " MHz " : "") + (metrics.GpuState ?? "");
                gpuGauge.SetMetric(metrics.GpuPercent, state.Trim());
                temperatureGauge.SetMetric(metrics.GpuTemperature, null);
                if (metrics.VramTotalMb.HasValue) vramGauge.ScaleMaximum = metrics.VramTotalMb.Value / 1024;
                vramGauge.SetMetric(metrics.VramUsedMb / 1024, metrics.VramTotalMb.HasValue ? "DE " + (metrics.VramTotalMb.Value / 1024).ToString("0.0") + " GB" : null);
                ShowGame(sample.Item2);
            }, () => sampling = 0);
        }

        private void ShowGame(bool running)
        {
            gameLabel.Text = (string.IsNullOrEmpty(hardware.GamePath) ? "Warzone no se encontró en este equipo." : "Warzone: " + hardware.GamePath) +
                (running ? "  ·  En ejecución" : "  ·  No está en ejecución");
        }

        private void DiagnoseNetwork(object sender, EventArgs e)
        {
            var button = (Button)sender;
            button.Enabled = false;
            Write("Diagnóstico de red:");
            RunInBackground(() => NetworkDiagnostics.Diagnose(message => Ui(() => Write("  " + message))), result =>
            {
                Write("Estado: " + result.Status + ". " + result.Summary);
                foreach (NetworkRecommendation item in result.Recommendations) Write("  • " + item.Title + ": " + item.Detail);
                portal.ReportNetwork(result);
            }, () => button.Enabled = true);
        }

        private void RepairDns(object sender, EventArgs e)
        {
            // The repair changes this PC, so it runs only with the support side's approval.
            if (!portal.Allows(ClientPortalService.RepairNetwork))
            {
                Write("Reparar la caché DNS necesita que el soporte apruebe esta PC para reparaciones de red.");
                return;
            }
            var button = (Button)sender;
            button.Enabled = false;
            RunInBackground(NetworkDiagnostics.RepairFlushDns, result =>
            {
                Write(result.Message);
                Write("  " + result.VerificationDetails);
                if (!string.IsNullOrEmpty(result.Error)) Write("  Error: " + result.Error);
                portal.ReportEvent("network-repair", result.Message, new Dictionary<string, object>
                {
                    {"repairKey", result.RepairKey}, {"success", result.Success}, {"verified", result.Verified},
                    {"commandExitCode", result.CommandExitCode}, {"verificationExitCode", result.VerificationExitCode}
                });
            }, () => button.Enabled = true);
        }

        private void Enroll(object sender, EventArgs e)
        {
            var button = (Button)sender;
            button.Enabled = false;
            string code = codeBox.Text;
            RunInBackground(() => portal.Enroll(code, hardware), status =>
            {
                Write("PC registrada en el portal.");
                portal.ReportHardware(hardware);
                ShowStatus(status);
                statusTimer.Stop();
                RefreshStatus();
            }, () => button.Enabled = true);
        }

        private void RefreshStatus()
        {
            RunInBackground(portal.RefreshStatus, ShowStatus, () =>
            {
                // Polling goes on after errors too, at the interval the server asked for last.
                PortalStatus last = portal.CurrentStatus;
                statusTimer.Interval = 1000 * (last == null || last.pollAfterSeconds <= 0 ? 60 : last.pollAfterSeconds);
                statusTimer.Start();
            });
        }

        private void ShowStatus(PortalStatus status)
        {
            portalLabel.Text = "Portal: " + status.displayName + "  ·  estado " + status.status + "  ·  " + (status.approved ? "aprobada" : "sin aprobación") +
                "  ·  permisos: " + (status.capabilities != null && status.capabilities.Count > 0 ? string.Join(", ", status.capabilities) : "ninguno");
            PortalRemoteRequest request = status.remoteRequest;
            if (request == null || request.requestId == askedRequestId || !portal.Allows(ClientPortalService.RemoteAssistance)) return;
            askedRequestId = request.requestId;
            DialogResult answer = MessageBox.Show(this, "El soporte pide ayuda remota.\nMotivo: " + request.reason + "\nSolicitado por: " + request.requestedBy + "\n\n¿Aceptas?",
                "Ayuda remota", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            string decision = answer == DialogResult.Yes ? "accepted" : "declined";
            RunInBackground(() => { portal.RespondRemote(request.requestId, decision); return decision; },
                sent => Write(sent == "accepted" ? "Ayuda remota aceptada." : "Ayuda remota rechazada."), null);
        }

        private void RunInBackground<T>(Func<T> work, Action<T> done, Action always)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                T value = default(T);
                Exception error = null;
                try { value = work(); } catch (Exception ex) { error = ex; }
                Ui(() =>
                {
                    try
                    {
                        if (error == null) done(value);
                        else Write("Error: " + error.Message);
                    }
                    catch (Exception ex) { Write("Error: " + ex.Message); }
                    if (always != null) always();
                });
            });
        }

        private void Ui(Action action)
        {
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(action); } catch (InvalidOperationException) { }
        }

        private void Write(string line)
        {
            output.AppendText(line + Environment.NewLine);
        }
    }
}
