/*
 * Runs the built updater under mono as a separate process in a fresh temp folder, talking to
 * either the update server program or one-shot loopback listeners. The tests also call MainForm's
 * download, fetch, certificate and delete helpers directly. Root locates every build output, and
 * FreeAddress supplies loopback ports that ServeOnce either listens on or leaves closed to force
 * failures. Each process test kills what it started and deletes its folder in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ASLauncherUpdater.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// BaseDirectory is tests/bin/Debug/net48, so four parent steps reach the repository root,
        /// which is the layout Built expects.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        private static string Built(string project, string file) => Path.Combine(Root, project, "bin", "Debug", "net48", file);

        private static Process Start(string exe, string args)
        {
            // Output is redirected so tests can read what the started program prints.
            ProcessStartInfo info = new("mono", $"\"{exe}\" {args}") { UseShellExecute = false, RedirectStandardOutput = true };
            // MONO_IOMAP=all makes Mono accept backslash separators and mismatched case, which the
            // updater's "\\ASLauncher.exe" style paths depend on.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        /// <summary>An address on this machine where nothing listens.</summary>
        private static string FreeAddress()
        {
            TcpListener probe = new(IPAddress.Loopback, 0);
            probe.Start();
            // Port 0 lets the OS pick a free port, which is read back from the bound endpoint.
            string address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            // Stopping the probe leaves the port closed, so a request to this address fails to
            // connect.
            probe.Stop();
            return address;
        }

        /// <summary>Serves the body once at a free address and returns that address. The listener is
        /// not stopped: under Mono, Stop right after Close at times sends a second response into the body.</summary>
        private static string ServeOnce(byte[] body)
        {
            string address = FreeAddress();
            HttpListener listener = new();
            listener.Prefixes.Add(address);
            listener.Start();
            // Only one request is handled, so a second fetch from the same address gets no reply.
            Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            return address;
        }

        /// <summary>A new folder that holds the built updater and no launcher.</summary>
        private static string CopyOfTheUpdater()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Built("src", "")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            File.Delete(Path.Combine(folder, "ASLauncher.exe")); // left by an earlier run: replacing it would prompt
            return folder;
        }

        [Fact]
        public void UpdateJobReplacesTheLauncherAndStartsItInDebugMode()
        {
            string launcher = Built("stubs/Launcher", "ASLauncher.exe");
            string folder = CopyOfTheUpdater();
            using Process server = Start(Built("stubs/UpdateServer", "UpdateServer.exe"), $"\"{launcher}\"");
            // Reading the first line waits for the server's listening message, so the updater
            // cannot request the index before the listener starts.
            server.StandardOutput.ReadLine();
            using Process updater = Start(Path.Combine(folder, "ASLauncherUpdater.exe"), "TRUE");
            try
            {
                Assert.True(updater.WaitForExit(60000), "the updater did not finish");
                Assert.Equal(0, updater.ExitCode);
                // The launcher's printed line is read from the updater's redirected output.
                Assert.Contains("launcher started: -debug", updater.StandardOutput.ReadToEnd());
                Assert.Equal(File.ReadAllBytes(launcher), File.ReadAllBytes(Path.Combine(folder, "ASLauncher.exe")));
            }
            finally
            {
                if (!updater.HasExited) updater.Kill();
                server.Kill();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void UpdateJobInstallsNothingWhenTheDownloadFails()
        {
            string folder = CopyOfTheUpdater();
            string config = Path.Combine(folder, "ASLauncherUpdater.exe.config");
            // The index names a second free address where nothing listens, so the launcher
            // download is bound to fail.
            string index = ServeOnce(Encoding.UTF8.GetBytes($"{{\"LauncherPath\":\"{FreeAddress()}\"}}"));
            // VersionsAddress in the copied config is pointed at the one-shot index instead of the
            // server's fixed port.
            File.WriteAllText(config, File.ReadAllText(config).Replace("http://127.0.0.1:8765/versions.json", index));
            File.Copy(Built("stubs/Launcher", "ASLauncher.exe"), Path.Combine(folder, "ASLauncher.download")); // left by an earlier failed download
            using Process updater = Start(Path.Combine(folder, "ASLauncherUpdater.exe"), "");
            try
            {
                // A run still going after ten seconds means the updater stopped to show an error
                // rather than exiting; finally kills it.
                Assert.False(updater.WaitForExit(10000), "the updater ended instead of showing the error");
                Assert.False(File.Exists(Path.Combine(folder, "ASLauncher.exe")));
            }
            finally
            {
                if (!updater.HasExited) updater.Kill();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void DownloadCopiesMoreThanItsBufferAndFailsWhenTheAddressFails()
        {
            byte[] data = new byte[5000];
            // A fixed seed keeps the 5000 bytes the same on every run.
            new Random(1).NextBytes(data);
            string path = Path.GetTempFileName();
            try
            {
                Assert.True(MainForm.Download(ServeOnce(data), path));
                Assert.Equal(data, File.ReadAllBytes(path));
                // This reuses a path that already holds data, and Download must report false when
                // nothing answers.
                Assert.False(MainForm.Download(FreeAddress(), path));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void GetDataReadsUtf8AndThrowsWhenNothingListens()
        {
            // The non-ASCII characters only survive if GetData decodes the body as UTF-8.
            const string text = "{\"LauncherPath\":\"启动器 ✓\"}";
            Assert.Equal(text, MainForm.GetData(ServeOnce(Encoding.UTF8.GetBytes(text))));
            Assert.ThrowsAny<WebException>(() => MainForm.GetData(FreeAddress()));
        }

        [Fact]
        public void CheckValidationResultAcceptsNoErrorsOnly()
        {
            // Null sender, certificate and chain show the result depends only on the policy
            // errors.
            Assert.True(MainForm.CheckValidationResult(null, null, null, SslPolicyErrors.None));
            Assert.False(MainForm.CheckValidationResult(null, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
        }

        [Fact]
        public void DeleteFileReturnsFalseForAMissingPath() =>
            Assert.False(MainForm.DeleteFile(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())));
    }
}
