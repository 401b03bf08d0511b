/*
 * Tests the window model that Dashboard.Build derives from a snapshot. Each test starts from a
 * named fixture given by Render.Fixture, optionally the store edition, and may change single
 * fields of it before the build. It then checks the host card (One), the account card (Two), the
 * setup rows, the update card and the tray menu, including which commands are offered and which
 * are enabled. The theories take their rows from HostCards and AccountCards. Each row carries the
 * change delegate as an object, and the test casts it back before building.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Cylavel.Tests
{
    // The window's model per state, built as MainWindow builds it: Dashboard.Build of a snapshot.
    public class DashboardTests
    {
        /// <summary>
        /// The change runs on the fresh fixture before Dashboard.Build, so a test can vary one
        /// field of a named state. With null, the fixture is built as it is.
        /// </summary>
        private static WindowModel Build(string state, bool store = false, Action<Snapshot> change = null)
        {
            Snapshot s = Render.Fixture(state, store);
            if (change != null) change(s);
            return Dashboard.Build(s);
        }

        private static IEnumerable<ButtonModel> Actions(WindowModel m)
        {
            // These are the buttons a user can press, other than the update card's. That one is
            // checked apart at the end of EveryActionWaitsWhileBusyOrUpdating, because a download
            // keeps it enabled.
            var buttons = new List<ButtonModel> { m.One.Button, m.Two.Button, m.Two.CodeButton };
            // Setup is null in the store edition, so the setup rows are added only when it exists.
            // Rows with nothing to do have a null button, and nulls are dropped below.
            if (m.Setup != null) buttons.AddRange(m.Setup.Select(r => r.Button));
            return buttons.Where(b => b != null);
        }

        public static IEnumerable<object[]> HostCards()
        {
            // The row order must match the parameters of HostCardFollowsTheHostsState. A null
            // command means the host card shows no button at all.
            Func<string, bool, Action<Snapshot>, int, string, Command?, bool, object[]> row =
                (state, store, change, one, status, command, enabled) => new object[] { state, store, change, one, status, command, enabled };
            yield return row("linked-online", false, s => s.StatusError = "The host is missing. Please reinstall Cylavel.", 1, "Host could not be checked", null, false);
            yield return row("other-edition", true, null, 3, "Offline · another Cylavel is installed", Command.StartHost, false);
            yield return row("removed", false, null, 4, "Removed from your account", null, false);
            yield return row("linked-online", false, s => s.Info = null, 5, "Checking…", null, false);
            yield return row("not-linked", false, null, 6, "Not linked", null, false);
            yield return row("linked-online", false, s => s.Stopping = true, 7, "Stopping…", Command.StopHost, false);
            // A pending restart on an offline host counts as restarting, state 8, and offers an
            // enabled Stop.
            yield return row("linked-offline", false, s => s.RestartIn = 5, 8, "Restarting…", Command.StopHost, true);
            yield return row("linked-offline", false, null, 10, "Offline · host stopped", Command.StartHost, true);
            yield return row("linked-online", false, null, 11, "Online · ready to connect", Command.StopHost, true);
            // With signaling not ready, a host running for 10 s is still starting (12), while one
            // running for 60 s (next row) shows no connection (13).
            yield return row("linked-online", false, s => { s.Runtime.signalingReady = false; s.RunningSinceMs = s.NowMs - 10000; }, 12, "Starting…", Command.StopHost, true);
            yield return row("linked-online", false, s => { s.Runtime.signalingReady = false; s.RunningSinceMs = s.NowMs - 60000; }, 13, "Offline · no connection to Cylavel", Command.StopHost, true);
        }

        [Theory, MemberData(nameof(HostCards))]
        public void HostCardFollowsTheHostsState(string state, bool store, object change, int one, string status, object command, bool enabled)
        {
            var m = Build(state, store, (Action<Snapshot>)change);
            Assert.Equal(one, m.One.State);
            Assert.Equal(status, m.One.Status);
            // Boxing the command lets "no button" (null) and a Command value be compared in one
            // assertion. Enabled is checked only when a button exists.
            Assert.Equal(command, m.One.Button == null ? null : (object)m.One.Button.Command);
            if (m.One.Button != null) Assert.Equal(enabled, m.One.Button.Enabled);
        }

        [Fact]
        public void OnlineNeedsAFreshRuntimeOfThisDeviceAndShowsItsReach()
        {
            var online = Build("linked-online");
            Assert.Equal("Reachable from other networks (router port forwarding)", online.One.Reach);
            Assert.Equal(Ink.Success, online.One.ReachInk);
            var limited = Build("linked-online", false, s => s.Runtime.reachability = new ReachabilityInfo { state = "limited", doubleNat = true });
            Assert.True(limited.One.ReachWarning);
            Assert.Equal(Ink.Warning, limited.One.ReachInk);
            Assert.StartsWith("Limited reach — your provider shares", limited.One.Reach);
            // The fixture's runtime stops counting as online once updatedAtMs is 11 s older. It
            // also stops counting when the heartbeat falls outside Dashboard.OnlineWindowMs or the
            // runtime belongs to another device.
            Assert.NotEqual(11, Build("linked-online", false, s => s.Runtime.updatedAtMs -= 11000).One.State);
            Assert.NotEqual(11, Build("linked-online", false, s => s.Runtime.lastHeartbeatMs -= Dashboard.OnlineWindowMs + 1000).One.State);
            Assert.NotEqual(11, Build("linked-online", false, s => s.Runtime.deviceId = "other").One.State);
        }

        [Fact]
        public void ALinkWithoutConnectionSettingsCannotStart()
        {
            var m = Build("linked-offline", false, s => s.Info.signalingConfigured = false);
            Assert.Equal(Dashboard.NoConnectionSettings, m.One.Error);
            Assert.False(m.One.Button.Enabled);
            // Status and host errors do not show in the host card's Error on an online linked
            // host.
            Assert.Null(Build("linked-online", false, s => { s.StatusError = "x"; s.HostError = "y"; }).One.Error);
        }

        public static IEnumerable<object[]> AccountCards()
        {
            // The row order must match the parameters of AccountCardFollowsTheLink. The account
            // states run from 'A' to 'J' without 'I'.
            Func<string, Action<Snapshot>, char, string, object[]> row = (state, change, two, title) => new object[] { state, change, two, title };
            yield return row("not-linked", null, 'A', "Link this computer");
            yield return row("linking", null, 'B', "Waiting for your browser…");
            yield return row("not-linked", s => s.Finishing = true, 'C', "Linking…");
            yield return row("code-entry", null, 'D', "Link with a pairing code");
            yield return row("not-linked", s => s.CheckingCode = true, 'E', "Linking…");
            // The card counts as linked (F) even when no account email is known.
            yield return row("linked-online", s => s.Info.accountEmail = null, 'F', "Linked to your Cylavel account");
            yield return row("linked-online", s => s.Unlinking = true, 'G', "Unlinking…");
            yield return row("link-failed", null, 'H', "Link this computer");
            // A status error drops the card back to the sign-in title (J), and its button is then
            // disabled, as the next test checks.
            yield return row("linked-online", s => s.StatusError = "x", 'J', "Link this computer");
        }

        [Theory, MemberData(nameof(AccountCards))]
        public void AccountCardFollowsTheLink(string state, object change, char two, string title)
        {
            var m = Build(state, false, (Action<Snapshot>)change);
            Assert.Equal(two, m.Two.State);
            Assert.Equal(title, m.Two.Title);
        }

        [Fact]
        public void AccountCardOffersWhatEachStateAllows()
        {
            var signIn = Build("not-linked").Two;
            Assert.Equal(Command.SignIn, signIn.Button.Command);
            Assert.Equal(Command.UseCode, signIn.LinkCommand);
            var code = Build("code-entry").Two;
            Assert.True(code.CodeRow && code.CodeEnabled && code.CodeButton.Enabled);
            Assert.Equal(Command.SignInInstead, code.LinkCommand);
            // While a code is being checked, the code row stays visible, but its field and button
            // are disabled.
            var checking = Build("not-linked", false, s => s.CheckingCode = true).Two;
            Assert.True(checking.CodeRow);
            Assert.False(checking.CodeEnabled || checking.CodeButton.Enabled);
            Assert.Equal(Command.OpenLinkPage, Build("linking").Two.LinkCommand);
            Assert.False(Build("linked-online", false, s => s.StatusError = "x").Two.Button.Enabled);
            Assert.Equal("This link expired. Choose Sign in to link to try again.", Build("link-failed").Two.Error);
        }

        [Fact]
        public void SetupRowsOfferAButtonOnlyWhileSomethingIsNeeded()
        {
            // In the not-linked fixture, the firewall needs approval, GPU priority is installed
            // and the controller driver is not installed. Only the two rows that need something
            // get a button.
            var rows = Build("not-linked").Setup;
            Assert.Equal(new[] { "Windows Firewall", "GPU priority", "Controller driver" }, rows.Select(r => r.Label));
            Assert.Equal(new[] { "Needs approval", "Installed", "Not installed" }, rows.Select(r => r.Status));
            Assert.Equal(Command.AllowFirewall, rows[0].Button.Command);
            Assert.Null(rows[1].Button);
            Assert.Equal(Command.InstallController, rows[2].Button.Command);
            // The controller row loses its button when no controller setup is available, even
            // though the driver is still missing.
            Assert.Null(Build("not-linked", false, s => s.ControllerSetupAvailable = false).Setup[2].Button);
        }

        [Fact]
        public void UpdateCardWalksThroughItsStagesWithItsTrayItem()
        {
            var offered = Build("update-available");
            Assert.Equal('1', offered.Update.State);
            Assert.Equal("Cylavel 0.1.66 is ready to install. You have 0.1.65.", offered.Update.Detail);
            Assert.Equal(Command.UpdateLater, offered.Update.LinkCommand);
            // Menu[3] is the tray's update item in this fixture. It carries the version offered.
            Assert.Equal("Update to 0.1.66…", offered.Menu[3].Text);
            Assert.Equal(Command.Update, offered.Menu[3].Command);

            var downloading = Build("update-downloading");
            Assert.Equal('2', downloading.Update.State);
            Assert.Equal("Downloading… 42 %", downloading.Update.Detail);
            Assert.True(downloading.Update.Button.Enabled);
            Assert.Null(downloading.UpdateMenu);

            var installing = Build("update-downloading", false, s => s.UpdatePhase = UpdateStage.Installing);
            Assert.Equal('3', installing.Update.State);
            Assert.False(installing.Update.Button.Enabled);

            var failed = Build("update-failed");
            Assert.Equal('4', failed.Update.State);
            Assert.Equal("Try again", failed.Update.Button.Text);

            // Snoozing hides the update card but leaves the tray item as it was.
            var snoozed = Build("update-available", false, s => s.Info.update.snoozed = true);
            Assert.Null(snoozed.Update);
            Assert.Equal(offered.UpdateMenu, snoozed.UpdateMenu);
            // Setting UpdateVersion to the offered version brings the card back at stage '1'
            // despite the snooze.
            Assert.Equal('1', Build("update-available", false, s => { s.Info.update.snoozed = true; s.UpdateVersion = "0.1.66"; }).Update.State);
        }

        [Theory]
        [InlineData("not-linked", false)]
        [InlineData("code-entry", false)]
        [InlineData("linking", false)]
        [InlineData("linked-offline", false)]
        [InlineData("update-available", false)]
        [InlineData("update-downloading", true)]
        public void EveryActionWaitsWhileBusyOrUpdating(string state, bool updating)
        {
            // Rows with updating false are built busy. The row with updating true is built not
            // busy from the downloading fixture, so the update alone must disable the actions.
            var m = Build(state, false, s => s.Busy = !updating);
            Assert.All(Actions(m), b => Assert.False(b.Enabled, b.Text));
            Assert.False(m.StartAtSignInEnabled || m.AdvancedEnabled);
            Assert.False(m.Two.Link != null && m.Two.LinkEnabled);
            Assert.False(m.Menu.Single(i => i.Command == Command.StartHost || i.Command == Command.StopHost).Enabled);
            // Busy keeps navigation enabled, while an update in progress disables it as well.
            Assert.Equal(!updating, m.NavigationEnabled);
            // The update card is checked only when not updating, since a download keeps its button
            // enabled.
            if (m.Update != null && !updating) Assert.False(m.Update.Button.Enabled || m.Update.LinkEnabled);
        }

        [Fact]
        public void StoreEditionHasNeitherSetupNorUpdate()
        {
            // This is the downloading fixture in the store edition. Store builds show no setup,
            // update card or update menu, and they leave navigation and the host button enabled.
            var m = Build("update-downloading", true);
            Assert.Null(m.Setup);
            Assert.Null(m.Update);
            Assert.Null(m.UpdateMenu);
            Assert.True(m.NavigationEnabled && m.One.Button.Enabled);
            Assert.Equal("Version 0.1.65 · Microsoft Store", m.Version);
        }

        private static string Menu(WindowModel m)
        {
            // The menu is flattened to one string. Separators become "-", disabled items get "
            // (off)", and a command other than None is appended as " =Name", e.g. "Start host
            // (off) =StartHost".
            return string.Join(" | ", m.Menu.Select(i => i.Separator ? "-" : i.Text + (i.Enabled ? "" : " (off)") + (i.Command == Command.None ? "" : " =" + i.Command)));
        }

        [Fact]
        public void TrayMenuListsItsItemsInOrderWithTheirCommands()
        {
            const string common = " | - | Open Cylavel =OpenWindow | Connect to a computer… =ConnectViewer | Open dashboard =OpenDashboard | - | ";
            const string end = " | Diagnostics… =Diagnostics | - | Quit Cylavel =Quit";
            // The first two items are disabled status lines for the host and the account. The host
            // item switches between Start and Stop with the host's state and is disabled while not
            // linked or stopping.
            Assert.Equal("Online · ready to connect (off) | Linked to alex@example.com (off)" + common + "Stop host =StopHost" + end, Menu(Build("linked-online")));
            Assert.Equal("Offline · host stopped (off) | Linked to alex@example.com (off)" + common + "Start host =StartHost" + end, Menu(Build("linked-offline")));
            Assert.Equal("Not linked (off) | Not linked (off)" + common + "Start host (off) =StartHost" + end, Menu(Build("not-linked")));
            Assert.Equal("Stopping… (off) | Linked to alex@example.com (off)" + common + "Stop host (off) =StopHost" + end, Menu(Build("linked-online", false, s => s.Stopping = true)));
            Assert.Equal("Cylavel · Online", Build("linked-online").Tooltip);
        }
    }
}
