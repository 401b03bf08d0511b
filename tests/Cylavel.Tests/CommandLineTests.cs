/*
 * Runs the built Cylavel.exe as a child process, directly on Windows and through mono elsewhere,
 * and checks its exit code, its output and the files it leaves behind. Each test gets its own
 * temporary data folder, and the child is pointed at it through CYLAVEL_HOST_DATA and
 * CYLAVEL_CLIENT_DATA. Tests that also drive the Host helper set CYLAVEL_HOST_DATA in this process
 * and clear it afterwards, because the helper and every child started from here read it. The
 * "host" collection keeps xUnit from running these tests in parallel with the others in that
 * collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Cylavel.Tests
{
    // The command line as users run it: the built Cylavel.exe, under Mono where there is no Windows.
    [Collection("host")]
    public class CommandLineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh folder, and Dispose
        /// deletes that folder with everything in it.
        /// </summary>
        private readonly string data = Path.Combine(Path.GetTempPath(), "cylavel-cli-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { if (Directory.Exists(data)) Directory.Delete(data, true); }

        private int Run(string arguments, out string output, out string error)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cylavel.exe");
            bool mono = Type.GetType("Mono.Runtime") != null;
            // Main enables visual styles first, which under Mono needs an X display.
            bool display = !mono || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
            // For example, under Mono with no DISPLAY set, this starts xvfb-run with the arguments
            // -a mono "<exe>" --integration-status; on Windows it starts the exe itself with the
            // arguments as given.
            var start = new ProcessStartInfo(!mono ? exe : display ? "mono" : "xvfb-run", (!mono ? "" : display ? "" : "-a mono ") + (mono ? "\"" + exe + "\" " : "") + arguments)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            start.EnvironmentVariables["CYLAVEL_HOST_DATA"] = data;
            start.EnvironmentVariables["CYLAVEL_CLIENT_DATA"] = data;
            using (var process = Process.Start(start))
            {
                // Standard error is read asynchronously while standard output is read to the end,
                // so a child that fills one pipe cannot stall while the test waits on the other.
                var errors = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                error = errors.Result;
                return process.ExitCode;
            }
        }

        [Fact]
        public void IntegrationStatusPrintsTheUnpackagedFacts()
        {
            Assert.Equal(0, Run("--integration-status", out string output, out string error));
            Assert.Contains("{\"packaged\":false,\"familyName\":\"\",\"startup\":false,", output);
        }

        [Fact]
        public void PackagedStartupNeedsAPackage()
        {
            Assert.Equal(1, Run("--packaged-startup status", out string output, out string error));
            Assert.Contains("This operation requires a packaged installation.", error);
        }

        [Fact]
        public void ViewerLinkReachesTheViewer()
        {
            Assert.Equal(0, Run("\"cylavel://connect?grant=x\"", out string output, out string error));
            string log = Path.Combine(data, "client.log");
            // The log may not exist yet when Run returns, so this polls up to 100 times, 100 ms
            // apart, which is about 10 seconds.
            for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);
            Assert.Contains("link cylavel://connect?grant=x", File.ReadAllText(log));
        }

        // The start as users run it, under Mono: the dashboard starts the linked host; once the dashboard
        // is gone, Stop ends that host, which this process did not start.
        [Fact]
        public async System.Threading.Tasks.Task DashboardStartsTheLinkedHostThatStopEndsAfterIt()
        {
            // The variable is set in this process so that Host calls and the dashboard, which
            // inherits the environment, all use this test's folder.
            Environment.SetEnvironmentVariable("CYLAVEL_HOST_DATA", data);
            try
            {
                // ABC123 matches the six-character pattern, so the host links the computer without
                // waiting for a confirmation, and run will then start.
                await Host.Run("pair ABC123 --json");
                HostInfo info = await Host.Info();
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cylavel.exe");
                bool display = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
                // The shell prints its process id, which mono then takes over.
                var start = new ProcessStartInfo(display ? "sh" : "xvfb-run", (display ? "" : "-a sh ") + "-c 'echo $$; exec mono \"$0\"' \"" + exe + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true };
                using (var launcher = Process.Start(start))
                using (var dashboard = Process.GetProcessById(int.Parse(launcher.StandardOutput.ReadLine())))
                {
                    RuntimeInfo runtime = null;
                    // Waits up to 300 times 100 ms, about 30 seconds, for the host's runtime
                    // status to appear.
                    for (int i = 0; i < 300 && (runtime = Host.Runtime(info)) == null; i++) Thread.Sleep(100);
                    // The dashboard is killed before the checks, so the host being asserted on has
                    // outlived it.
                    dashboard.Kill();
                    launcher.WaitForExit();
                    Assert.NotNull(runtime);
                    Assert.Contains(Host.Processes(), p => p.Id == runtime.pid);
                }
                Host.Stop();
                Assert.Empty(Host.Processes());
            }
            finally
            {
                // Kills any host still running after a failed assert, so later tests in the
                // collection do not find it.
                foreach (var process in Host.Processes()) using (process) process.Kill();
                Environment.SetEnvironmentVariable("CYLAVEL_HOST_DATA", null);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task PrepareUninstallTurnsAutostartOff()
        {
            Environment.SetEnvironmentVariable("CYLAVEL_HOST_DATA", data);
            try
            {
                await Host.Run("autostart enable");
                Assert.True((await Host.Info()).autostart);
                // The uninstall preparation must turn autostart off, and the host's own status
                // confirms it.
                Assert.Equal(0, Run("--prepare-uninstall", out string output, out string error));
                Assert.False((await Host.Info()).autostart);
            }
            finally { Environment.SetEnvironmentVariable("CYLAVEL_HOST_DATA", null); }
        }
    }
}
