using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Cylavel.Tests
{
    // The host through its stand-in beside the build, as the dashboard's commands call it.
    [Collection("host")]
    public class HostTests : IDisposable
    {
        private readonly string data = Path.Combine(Path.GetTempPath(), "cylavel-host-" + Guid.NewGuid().ToString("N"));

        public HostTests()
        {
            Directory.CreateDirectory(data);
            Environment.SetEnvironmentVariable("CYLAVEL_HOST_DATA", data);
        }

        public void Dispose()
        {
            foreach (var process in Host.Processes()) using (process) process.Kill();
            Environment.SetEnvironmentVariable("CYLAVEL_HOST_DATA", null);
            Directory.Delete(data, true);
        }

        // Reports on the reporting thread, so what was reported is there when Download returns.
        private sealed class Reports : IProgress<int?>
        {
            internal readonly List<int?> Seen = new List<int?>();
            internal Action Then = delegate { };
            public void Report(int? value) { Seen.Add(value); Then(); }
        }

        [Fact]
        public void HostAnswersPassTheProgramsOwnChecks()
        {
            Checks.HostChecks();
        }

        [Fact]
        public async Task StartFindsInfoAndStopTheHost()
        {
            using (var unlinked = Host.Start(true))
            {
                Assert.True(unlinked.WaitForExit(20000));
                Assert.Equal(78, unlinked.ExitCode);
            }
            await Host.Run("pair ABC123 --json");
            using (var started = Host.Start(true))
            {
                var found = Host.Processes();
                Assert.Equal(new[] { started.Id }, found.Select(p => p.Id));
                using (var again = Host.Start(false)) Assert.Equal(started.Id, again.Id);
                HostInfo info = await Host.Info();
                Assert.True(info.paired && info.signalingConfigured && !info.linkConfirmationPending);
                Assert.Equal(Environment.MachineName, info.deviceName);
                RuntimeInfo runtime = null;
                for (int i = 0; i < 100 && (runtime = Host.Runtime(info)) == null; i++) Thread.Sleep(100);
                Assert.Equal(started.Id, runtime.pid);
                Assert.Equal(info.deviceId, runtime.deviceId);
                Assert.True(runtime.signalingReady);
                Assert.Contains(HostLog.Format(HostLog.ReadTail(info.logPath, 10), TimeZoneInfo.Local, DateTime.Today), r => r.Kind == LogKind.Info && r.Message.StartsWith("host \""));
                Host.Stop();
                Assert.Empty(Host.Processes());
                Assert.True(started.HasExited);
            }
        }

        [Fact]
        public async Task BrowserLinkIsFinishedOnlyForTheWaitingStateThenConfirmed()
        {
            var begun = await Host.Exec("link begin --json");
            string url = begun.Text("url");
            Assert.True(begun.Ok);
            Assert.StartsWith("https://cylavel.example/app/link?state=", url);
            Assert.Equal("waiting", (await Host.Info()).link.state);
            string state = url.Substring(url.IndexOf("state=", StringComparison.Ordinal) + 6);

            var foreign = await Host.Exec("link finish --json", "cylavel-host://link?code=c&state=other");
            Assert.Equal(2, foreign.ExitCode);
            Assert.True(foreign.Flag("ignored") == true && !foreign.Ok);
            Assert.Equal(HostResult.NoAnswer, foreign.Message);

            var finished = await Host.Exec("link finish --json", "cylavel-host://link?code=c&state=" + state);
            Assert.True(finished.Ok);
            Assert.Equal(Environment.MachineName, finished.Text("deviceName"));
            HostInfo info = await Host.Info();
            Assert.True(info.paired && info.linkConfirmationPending && info.link == null);
            Assert.Equal(finished.Text("accountEmail"), info.accountEmail);

            Assert.False((await Host.Exec("link confirm --json", "another-device")).Ok);
            Assert.True((await Host.Exec("link confirm --json", info.deviceId)).Ok);
            Assert.False((await Host.Info()).linkConfirmationPending);
        }

        [Fact]
        public async Task PairingAndUnlinkingChangeTheLinkAndFailuresCarryTheHostsSentence()
        {
            var bad = await Host.Exec("pair abc --json");
            Assert.Equal(1, bad.ExitCode);
            string sentence = (await Assert.ThrowsAsync<Exception>(() => Host.Run("pair abc --json"))).Message;
            Assert.Equal(bad.Text("error"), sentence);
            Assert.StartsWith("The maximum FPS must", (await Assert.ThrowsAsync<Exception>(() => Host.Run("settings --encoder auto --fps 500 --bitrate 100000"))).Message);
            await Host.Run("settings --encoder software --fps 60 --bitrate 25000");

            Assert.True((await Host.Exec("pair XYZ789 --json")).Ok);
            HostInfo info = await Host.Info();
            Assert.True(info.paired && !info.linkConfirmationPending);
            Assert.Equal("linked", info.accountState);
            Assert.Equal("software", info.encoderPreference);
            Assert.Equal(25000, info.maxBitrateKbps);

            var unlinked = await Host.Exec("unlink --json");
            Assert.True(unlinked.Ok && unlinked.Flag("removedFromAccount") == true);
            Assert.False((await Host.Info()).paired);
        }

        [Fact]
        public async Task DownloadReportsProgressAndTheFileOrIsCancelled()
        {
            var none = await Host.Download(CancellationToken.None, null);
            Assert.Equal("Cylavel is up to date.", Host.DownloadError(none));

            string feed = Path.Combine(data, "feed");
            Directory.CreateDirectory(feed);
            var setup = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(feed, "Cylavel-0.1.66-Setup.exe"), setup);
            File.WriteAllText(Path.Combine(feed, "manifest.json"), "{\"version\":\"0.1.66\",\"file\":\"Cylavel-0.1.66-Setup.exe\"}");
            File.WriteAllText(Path.Combine(data, "settings.json"), "{\"apiBase\":\"https://cylavel.example\",\"accountEmail\":\"alex@example.com\",\"updateFeed\":" + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(feed) + "}");
            var check = await Host.Exec("update check --json");
            Assert.True(check.Ok && check.Flag("available") == true);
            Assert.True(Dashboard.HasUpdate(await Host.Info()));

            var reports = new Reports();
            var result = await Host.Download(CancellationToken.None, reports);
            Assert.Null(Host.DownloadError(result));
            Assert.Equal("0.1.66", result.Text("version"));
            Assert.Equal(setup, File.ReadAllBytes(result.Text("path")));
            Assert.True(reports.Seen.Count > 1 && reports.Seen.Last() == 100);
            Assert.Equal(reports.Seen.OrderBy(p => p), reports.Seen);

            using (var cancel = new CancellationTokenSource())
            {
                var cancelled = new Reports { Then = cancel.Cancel };
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Host.Download(cancel.Token, cancelled));
                Assert.Single(cancelled.Seen);
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Host.Download(cancel.Token, cancelled));
            }
        }
    }
}
