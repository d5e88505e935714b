using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace WarzoneSupport.Tests
{
    /// <summary>
    /// Starts stubs/portal/portal.py for one test class and points this process's web requests
    /// at it: through it as a proxy, trusting its throwaway certificate for the portal's host.
    /// </summary>
    public sealed class PortalStandIn : IDisposable
    {
        private readonly Process process;
        private readonly string controlUrl;

        public PortalStandIn()
        {
            var start = new ProcessStartInfo("python3", "\"" + Path.Combine(Repo.Stubs, "portal", "portal.py") + "\" --port 0 --poll 0 --code ABCD1234 --code ESTADO01 --code REPORTE1 --code REMOTO01")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            var listening = new TaskCompletionSource<string>();
            process = new Process { StartInfo = start };
            process.OutputDataReceived += (sender, args) =>
            {
                if (args.Data != null && args.Data.StartsWith("PORTAL listening on ")) listening.TrySetResult(args.Data.Substring("PORTAL listening on ".Length));
            };
            process.Start();
            process.BeginOutputReadLine();
            if (!listening.Task.Wait(30000)) throw new InvalidOperationException("The portal stand-in did not start.");
            controlUrl = "http://" + listening.Task.Result;
            WebRequest.DefaultWebProxy = new WebProxy(controlUrl);
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                certificate != null && certificate.Subject == "CN=melmeza.example";
        }

        public static string IdentityPath
        {
            get { return Path.Combine(Data.Root, "client-identity.json"); }
        }

        /// <summary>
        /// A service as the program starts it on a PC that was never enrolled.
        /// </summary>
        public ClientPortalService Fresh()
        {
            File.Delete(IdentityPath);
            return new ClientPortalService();
        }

        public ClientPortalService Enrolled(string code)
        {
            ClientPortalService portal = Fresh();
            portal.Enroll(code, null);
            return portal;
        }

        public Dictionary<string, object> Control(string path, object body)
        {
            using (var client = new WebClient { Proxy = null })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                string text = body == null ? client.DownloadString(controlUrl + path) : client.UploadString(controlUrl + path, Data.Json.Serialize(body));
                return Data.Json.Deserialize<Dictionary<string, object>>(text);
            }
        }

        /// <summary>
        /// The reports or remote answers of one client that the stand-in has received.
        /// </summary>
        public List<Dictionary<string, object>> Received(string list, string clientId)
        {
            return ((IEnumerable)Control("/control/received", null)[list]).Cast<Dictionary<string, object>>()
                .Where(item => (string)item["clientId"] == clientId).ToList();
        }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = null;
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }
}
