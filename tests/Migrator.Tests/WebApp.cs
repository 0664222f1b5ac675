/*
 * Runs the app's start script in a session of its own on a free loopback port and waits until it
 * reports "Serving". It then starts the helper servers and points this process's environment at
 * the run folder, so test code reads the same stores as the app. Browser, Admin, Post and Get
 * drive the app over HTTP. Dispose undoes the start in reverse order and deletes the run folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Xunit;

namespace Migrator.Tests
{
    /// <summary>
    /// Starts the web app with the start script on a free loopback port, over a fresh run folder
    /// (database, registry, install folder, stand-in stores), and stops it at the end.
    /// The test process uses the same database, registry and stores.
    /// </summary>
    public partial class WebApp : IDisposable
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// A fresh GUID per instance, so no two runs share a database or store.
        /// </summary>
        public readonly string RunDir = Path.Combine(Path.GetTempPath(), "migrator-test-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        /// <summary>
        /// Field initialisers pick these ports before the constructor body runs, so Servers can
        /// hand them to servers.sh both at start and at stop.
        /// </summary>
        public readonly int ImapPort = FreePort();
        public readonly int SmtpPort = FreePort();
        private readonly Process _process;

        public WebApp()
        {
            Directory.CreateDirectory(RunDir);
            var port = FreePort();
            Url = "http://127.0.0.1:" + port;
            // setsid makes start.sh the leader of a new process group whose id equals its pid,
            // which is what lets Dispose kill the whole group with one negative pid.
            var start = new ProcessStartInfo("setsid", "bash \"" + Path.Combine(Root, "start.sh") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["RUN_DIR"] = RunDir;
            start.EnvironmentVariables["PORT"] = port.ToString();
            start.EnvironmentVariables["FCGI_PORT"] = FreePort().ToString();
            start.EnvironmentVariables["SKIP_BUILD"] = "1";
            _process = Process.Start(start);
            string line;
            // Blocks on the script's output; ReadLine returns null only if the script closes its
            // output without ever printing a line that starts with "Serving".
            while ((line = _process.StandardOutput.ReadLine()) != null && !line.StartsWith("Serving")) { }
            if (line == null) throw new InvalidOperationException("start.sh ended without serving");

            Servers("start");
            // Set after the app process has started, so these affect only this process; the app
            // got its environment from start.EnvironmentVariables.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(RunDir, "registry"));
            Environment.SetEnvironmentVariable("MIGRATOR_TASKS_DIR", Path.Combine(RunDir, "tasks"));
            Environment.SetEnvironmentVariable("EXCHANGE_STORE_ROOT", Path.Combine(RunDir, "exchange"));
            Environment.SetEnvironmentVariable("GOOGLE_STUB_ROOT", Path.Combine(RunDir, "google"));
        }

        /// <summary>A browser of its own: cookies kept, redirects followed.</summary>
        public HttpClient Browser()
        {
            return new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Url) };
        }

        /// <summary>A browser logged in as the seeded super admin.</summary>
        public HttpClient Admin()
        {
            var browser = Browser();
            Post(browser, "/Home/Login", "UserName", "admin", "UserPassword", "Admin2026");
            return browser;
        }

        public static string Post(HttpClient browser, string path, params string[] form)
        {
            var fields = new List<KeyValuePair<string, string>>();
            // form holds name, value pairs in turn; an odd count throws on the last name.
            for (var i = 0; i < form.Length; i += 2) fields.Add(new KeyValuePair<string, string>(form[i], form[i + 1]));
            // The body is returned whatever the status code; with no redirect-following, a
            // redirect's body comes back instead.
            return browser.PostAsync(path, new FormUrlEncodedContent(fields)).Result.Content.ReadAsStringAsync().Result;
        }

        public static string Get(HttpClient browser, string path)
        {
            // Unlike Post, a non-success status makes the call throw, wrapped in an
            // AggregateException by Result.
            return browser.GetStringAsync(path).Result;
        }

        /// <summary>Runs servers.sh (dovecot and the SMTP sink) on this run folder and ports.</summary>
        public void Servers(params string[] args)
        {
            var run = new ProcessStartInfo("bash", "\"" + Path.Combine(Root, "servers.sh") + "\" " + string.Join(" ", args)) { UseShellExecute = false };
            run.EnvironmentVariables["RUN_DIR"] = RunDir;
            run.EnvironmentVariables["IMAP_PORT"] = ImapPort.ToString();
            run.EnvironmentVariables["SMTP_PORT"] = SmtpPort.ToString();
            Process.Start(run).WaitForExit();
        }

        public void Dispose()
        {
            Servers("stop");
            // "-- -id" signals the process group, stopping the script's children as well.
            Process.Start("kill", "-- -" + _process.Id).WaitForExit();
            _process.WaitForExit(10000);
            Directory.Delete(RunDir, true);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 asks the system for an unused port; stopping the listener frees it for the
            // caller.
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRoot()
        {
            // Walks up from the test binaries' folder; TrimEnd makes GetDirectoryName drop the
            // last folder, not just a trailing slash.
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "start.sh"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }

    /// <summary>
    /// Test classes in the "web" collection share one WebApp, created before their first test and
    /// disposed after their last.
    /// </summary>
    [CollectionDefinition("web")]
    public class WebCollection : ICollectionFixture<WebApp>
    {
    }
}
