// Runs the built service under mono-service in a folder of its own, as the README's start
// command does, with stubs/ first on PATH and the iisreset stand-in's state file in that folder.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace SELDABEX.Tests
{
    /// <summary>
    /// Each instance owns one running service process and its own folder; Dispose kills the process
    /// if it is still running and then deletes the folder.
    /// </summary>
    class ServiceRun : IDisposable
    {
        /// <summary>
        /// A fresh folder for each run keeps the settings, lock file, log and iis.state of
        /// different runs apart.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "SolteFen-" + Guid.NewGuid().ToString("N"));
        readonly Process service;

        public ServiceRun(string settings = null)
        {
            string built = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Dir);
            File.Copy(Path.Combine(built, "SolteFen.exe"), Path.Combine(Dir, "SolteFen.exe"));
            File.Copy(Path.Combine(built, "Setting.txt"), SettingsFile);
            // Settings that are given replace the copied file entirely, written as UTF-8 without a
            // byte-order mark.
            if (settings != null) File.WriteAllText(SettingsFile, settings, new UTF8Encoding(false));
            // Walks up from the build folder to the first folder whose stubs/ holds iisreset. Past
            // the root, GetDirectoryName gives null and Path.Combine throws.
            string stubs = built;
            while (!File.Exists(Path.Combine(stubs, "stubs", "iisreset"))) stubs = Path.GetDirectoryName(stubs);
            // --no-daemon keeps the service in this process, and -l names the lock file whose
            // process ID Stop reads.
            ProcessStartInfo info = new ProcessStartInfo("mono-service",
                "--no-daemon -d:" + Dir + " -l:" + Dir + "/SolteFen.lock -m:SolteFen " + Dir + "/SolteFen.exe");
            info.UseShellExecute = false;
            // Lets Mono resolve paths regardless of letter case and backslashes.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["PATH"] = Path.Combine(stubs, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            info.EnvironmentVariables["IISRESET_STATE"] = IisState;
            service = Process.Start(info);
        }

        public string SettingsFile => Path.Combine(Dir, "Setting.txt");
        public string IisState => Path.Combine(Dir, "iis.state");

        public string Log
        {
            get
            {
                string logs = Path.Combine(Dir, "Log");
                if (!Directory.Exists(logs)) return "";
                Encoding gb = Encoding.GetEncoding("GB2312");
                return string.Concat(Directory.GetFiles(logs).OrderBy(f => f).Select(f =>
                {
                    // FileShare.ReadWrite lets the log be read while the service still holds it
                    // open for writing. The files are read in name order and joined.
                    using (FileStream s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (StreamReader r = new StreamReader(s, gb)) return r.ReadToEnd();
                }));
            }
        }

        /// <summary>Waits until the log holds text count times after its first from characters.</summary>
        public string WaitFor(string text, int count = 1, int from = 0)
        {
            // Polls every 100 ms, 200 times, for about 20 seconds, then throws with the whole log.
            for (int n = 0; n < 200; n++)
            {
                string log = Log;
                // Only text after the first from characters counts, and a log no longer than from
                // counts as not found.
                if (log.Length > from && CountOf(log.Substring(from), text) >= count) return log;
                Thread.Sleep(100);
            }
            throw new TimeoutException("log lacks " + text + ":\n" + Log);
        }

        public static int CountOf(string log, string text)
        {
            // Each match shortens the log by text.Length: for log "abab" and text "ab", (4 - 0) /
            // 2 = 2. An empty text divides by zero.
            return (log.Length - log.Replace(text, "").Length) / text.Length;
        }

        public void Stop()
        {
            // kill sends SIGTERM to the process ID in the lock file, and the wait for the service
            // to end is capped at 10 seconds.
            Process.Start("kill", File.ReadAllText(Path.Combine(Dir, "SolteFen.lock")).Trim()).WaitForExit();
            service.WaitForExit(10000);
        }

        public void Dispose()
        {
            if (!service.HasExited) service.Kill();
            Directory.Delete(Dir, true);
        }
    }
}
