using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace Peltara.Client.SharedDataService.Tests
{
    /// <summary>
    ///     The built service in a process of its own, as its users start it: settings from the environment,
    ///     data and logs in a fresh temp folder, answering on a free port of 127.0.0.1.
    /// </summary>
    public sealed class Service : IDisposable
    {
        private Process process;

        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "sds-test-" + Guid.NewGuid().ToString("N"));
        public string DataDir => Path.Combine(Dir, "data");
        public string FilesDir => Path.Combine(DataDir, "files");
        public string LogDir => Path.Combine(Dir, "log");
        public HttpClient Http { get; private set; }

        /// <param name="settings">"Name=value" pairs, set in the service's environment.</param>
        public void Start(params string[] settings)
        {
            // Port 0 lets the OS pick a free port. It is freed again just before the service binds
            // it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            info.ArgumentList.Add(typeof(Program).Assembly.Location);
            info.Environment["DataDir"] = DataDir;
            info.Environment["LogDir"] = LogDir;
            info.Environment["ServiceUrls"] = $"http://127.0.0.1:{port}";
            foreach (var setting in settings)
            {
                // Splits at the first '=' only, so values may themselves contain '='.
                var nameAndValue = setting.Split('=', 2);
                info.Environment[nameAndValue[0]] = nameAndValue[1];
            }
            process = Process.Start(info);
            // Drains stdout so a full pipe buffer cannot block the service.
            process.BeginOutputReadLine();

            Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
            WaitFor(() =>
            {
                // Until the service listens, .Result throws an AggregateException that wraps the
                // connection failure.
                try { return Http.GetAsync("api/json").Result.IsSuccessStatusCode; }
                catch (AggregateException) { return false; }
            });
        }

        /// <summary>
        ///     The text of every log file of the service.
        /// </summary>
        public string LogText()
        {
            return string.Concat(Directory.GetFiles(LogDir, "*.log").Select(File.ReadAllText));
        }

        /// <summary>
        ///     Waits for the first cleanup pass, which logs the storage size last (at LogLevel 4).
        /// </summary>
        public void WaitForCleanup()
        {
            WaitFor(() => LogText().Contains("Storage size:"));
        }

        public void Stop()
        {
            // Kills the whole process tree, not just the dotnet host.
            process.Kill(true);
            process.WaitForExit();
            Http.Dispose();
        }

        public void Dispose()
        {
            Stop();
            // Stops first, because the running service holds files in the folder.
            Directory.Delete(Dir, true);
        }

        private void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms and gives up after about 60 s, or at once if the process has
            // exited.
            for (var i = 0; !condition(); i++)
            {
                if (i > 600 || process.HasExited) throw new TimeoutException("The service did not get there.");
                Thread.Sleep(100);
            }
        }
    }
}
