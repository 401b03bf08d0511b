/*
 * Turns a Snapshot of host, runtime, account, setup and update state into one WindowModel that the
 * window and the tray menu both render, without touching controls or the registry. Build runs
 * UpdateCard, CardOne, CardTwo, SetupRows and Menu in a fixed order. CardTwo needs card one's
 * numeric state, and Menu needs card one, the account line and the update menu text. Supervision
 * maps crash counts to restart delays. Preferences keeps small flags and the last update offer
 * under a per-user registry key, and every read or write failure falls back to false, null or 0.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Cylavel {
    /// <summary>Everything the window and the tray need, computed once from the dashboard state.</summary>
    internal sealed class ButtonModel {
        internal readonly string Text;
        internal readonly ButtonStyle Style;
        internal readonly Command Command;
        internal readonly bool Enabled;
        internal ButtonModel(string text, ButtonStyle style, Command command, bool enabled) {
            Text = text; Style = style; Command = command; Enabled = enabled;
        }
    }

    internal sealed class CardOneModel {
        /// <summary>
        /// Numeric state chosen by CardOne: 1, 3, 4, 5, 6, 7, 8, 10, 11, 12 or 13. CardTwo and Menu
        /// branch on these numbers.
        /// </summary>
        internal int State;
        internal string Title;
        internal string Status, Reach, Detail, Error, Short;
        internal Ink Dot, ReachInk;
        internal bool ReachWarning;
        internal ButtonModel Button;
    }

    /// <summary>Account linking and update card.</summary>
    internal sealed class CardTwoModel {
        internal char State;           // 'A' sign in, 'B' waiting, 'C' linking, 'D' code, 'E' checking a code,
                                       // 'F' linked, 'G' unlinking, 'H' code or sign-in error,
                                       // 'J' host unavailable, '1' update ready, '2' update downloading,
                                       // '3' update installing, '4' update failed
        internal string Title;
        internal string Detail;
        internal string Error;
        internal string Link;
        internal Command LinkCommand;
        internal bool LinkEnabled;
        internal bool CodeRow;
        internal bool CodeEnabled;
        internal ButtonModel Button;
        internal ButtonModel CodeButton;
    }

    internal sealed class SetupRowModel {
        internal string Label, Status, Tip;
        internal bool Ready;
        internal ButtonModel Button;
    }

    /// <summary>One row of the tray menu. Separators are rows too.</summary>
    internal sealed class MenuItemModel {
        internal string Text;
        internal bool Enabled, Separator;
        internal Command Command;
    }

    internal sealed class WindowModel {
        internal CardOneModel One;
        internal CardTwoModel Two;
        internal CardTwoModel Update;          // null when there is nothing to say about an update
        internal List<SetupRowModel> Setup;   // null on the Store edition
        internal string Account;
        internal bool Linked;
        internal string Tooltip;
        /// <summary>Null when there is nothing to say: the line should simply not be shown.</summary>
        internal string SetupError, OptionsError;
        internal bool StartAtSignIn, StartAtSignInEnabled, AdvancedEnabled, NavigationEnabled;
        internal string Version;          // null when the version is unknown
        internal string Hint;
        /// <summary>Tray menu text for an offered update on the direct build; null when there is none.</summary>
        internal string UpdateMenu;
        internal List<MenuItemModel> Menu;
    }

    /// <summary>
    /// An immutable-by-convention input to Dashboard.Build. Times are in milliseconds, so every age
    /// is computed as NowMs minus a stored timestamp.
    /// </summary>
    internal sealed class Snapshot {
        internal HostInfo Info;
        internal string StatusError;
        internal RuntimeInfo Runtime;
        internal bool Running;
        internal long RunningSinceMs, NowMs;
        internal bool Store;
        internal bool LegacyInstalled;
        internal bool Stopping, Busy;
        internal int? RestartIn;
        internal bool CodeEntry, CheckingCode, Finishing, Unlinking;
        internal string AccountError;
        internal string HostError, SetupError, OptionsError;
        internal bool FirewallReady, PriorityInstalled, ControllerInstalled;
        internal bool ControllerSetupAvailable;
        internal string MachineName;
        internal UpdateStage UpdatePhase;
        internal string UpdateVersion, UpdateError;
        internal bool UpdateRetry;
        internal int? UpdatePercent;
        /// <summary>
        /// On the Store edition, Updating stays false whatever UpdatePhase holds.
        /// </summary>
        internal bool Updating { get { return !Store && UpdatePhase != UpdateStage.None; } }
        /// <summary>
        /// The single flag that disables action buttons while another operation or an update is in
        /// progress.
        /// </summary>
        internal bool ActionsBusy { get { return Busy || Updating; } }
    }

    /// <summary>Every sentence and every conditional. Pure: no Control, no Registry.</summary>
    internal static class Dashboard {
        /// <summary>Tray menu and active controls use this exact wording.</summary>
        internal const string Hint = "Closing this window keeps Cylavel running in the notification area.";
        internal const string ExpiredHere = "Linking took longer than ten minutes. Choose Sign in to link to try again.";
        internal const string TimedOut = "The request timed out. Check your connection and try again.";
        internal const string CouldNotLink = "Could not link this computer right now. Please try again in a moment.";
        internal const string NoConnectionSettings = "This link has no connection settings. Unlink and link this computer again.";
        internal const string InstallFailed = "The update could not be installed. Download it from cylavel.com/download instead.";
        private const string SignInDetail = "Sign in to your Cylavel account in the browser to link this computer.";
        /// <summary>
        /// 150 seconds. A heartbeat older than this keeps a running host from counting as online.
        /// </summary>
        internal const long OnlineWindowMs = 150000;

        /// <summary>
        /// A computer that is paired but whose account state is "removed" is not treated as linked.
        /// Such a computer hides its email and gets card one's removed state. The steps run in
        /// order because later models read earlier ones.
        /// </summary>
        internal static WindowModel Build(Snapshot s) {
            HostInfo info = s.Info;
            bool paired = info != null && info.paired;
            bool removed = paired && info.accountState == "removed";
            bool linked = paired && !removed;
            string email = linked && !string.IsNullOrEmpty(info.accountEmail) ? info.accountEmail : null;
            // A Store install alongside the other edition blocks the options and, through CardOne,
            // the host controls.
            bool legacy = s.Store && s.LegacyInstalled;
            var m = new WindowModel { Linked = linked };
            m.Update = UpdateCard(s);
            // The tray menu names the offered version, independent of whether the card is visible.
            if (!s.Store && !s.Updating && HasUpdate(info))
                m.UpdateMenu = "Update to " + ShortVersion(info.update.latest) + "…";
            m.One = CardOne(s, paired, removed);
            m.Two = CardTwo(s, m.One.State, linked, email);
            if (!s.Store) m.Setup = SetupRows(s);
            m.SetupError = s.SetupError;
            m.StartAtSignIn = info != null && info.autostart;
            m.StartAtSignInEnabled = !s.ActionsBusy && info != null && !legacy;
            m.AdvancedEnabled = !s.ActionsBusy && info != null && !legacy;
            m.NavigationEnabled = !s.Updating;
            m.OptionsError = s.OptionsError;
            string version = ShortVersion(info == null ? null : info.version);
            m.Version = version == null ? null : "Version " + version + (s.Store ? " · Microsoft Store" : "");
            m.Hint = Hint;
            m.Account = linked ? (email != null ? "Linked to " + email : "Linked to your Cylavel account") : "Not linked";
            // Menu reads m.One, m.Account and m.UpdateMenu, so it must run after they are set.
            m.Menu = Menu(m, linked, s.ActionsBusy);
            string tip = "Cylavel · " + m.One.Short;
            // A tip over 63 characters keeps its first 62 and gains an ellipsis. A 70-character
            // tip therefore ends up exactly 63 long.
            m.Tooltip = tip.Length > 63 ? tip.Substring(0, 62) + "…" : tip;
            return m;
        }

        /// <summary>
        /// An offer counts only when it is flagged available and names a non-empty latest version.
        /// </summary>
        internal static bool HasUpdate(HostInfo info) {
            return info != null && info.update != null && info.update.available && !string.IsNullOrEmpty(info.update.latest);
        }

        /// <summary>Visible while an install runs, so cancelling and failure always have a home. A snoozed
        /// offer stays hidden unless it is the version last worked on.</summary>
        private static CardTwoModel UpdateCard(Snapshot s) {
            // The Store edition never shows the update card.
            if (s.Store) return null;
            UpdateInfo update = s.Info == null ? null : s.Info.update;
            // When no update is running, the card is hidden if there is no offer. It is also
            // hidden if the offer is snoozed and its latest version differs from UpdateVersion,
            // the version last worked on.
            if (!s.Updating && (!HasUpdate(s.Info) || (update.snoozed && s.UpdateVersion != update.latest)))
                return null;
            // During an update, the version being installed takes precedence over the currently
            // offered one.
            string version = s.Updating ? (s.UpdateVersion ?? (update == null ? null : update.latest)) : update.latest;
            string shown = ShortVersion(version);
            var card = new CardTwoModel();
            if (s.Updating) {
                // Any running phase other than Downloading is shown as installing.
                card.State = s.UpdatePhase == UpdateStage.Downloading ? '2' : '3';
                card.Title = "Updating to " + shown;
                // Percent is clamped to 0–100, so 130 shows "Downloading… 100 %". With no percent,
                // it shows plain "Downloading…".
                card.Detail = s.UpdatePhase == UpdateStage.Installing ? "Installing… Cylavel opens again by itself."
                    : s.UpdatePercent.HasValue ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "Downloading… {0} %", Math.Max(0, Math.Min(100, s.UpdatePercent.Value)))
                    : "Downloading…";
                // Cancel is enabled only while downloading. During installing it stays visible but
                // disabled.
                card.Button = new ButtonModel("Cancel", ButtonStyle.Secondary, Command.CancelUpdate, s.UpdatePhase == UpdateStage.Downloading);
            } else {
                card.State = s.UpdateRetry ? '4' : '1';
                card.Title = "Update available";
                // Falls back to the host's own version when the offer does not state the current
                // one.
                card.Detail = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Cylavel {0} is ready to install. You have {1}.", shown, ShortVersion(update.current ?? s.Info.version));
                card.Error = s.UpdateError;
                card.Link = "Remind me later";
                card.LinkCommand = Command.UpdateLater;
                card.LinkEnabled = !s.ActionsBusy;
                card.Button = new ButtonModel(s.UpdateRetry ? "Try again" : "Update", ButtonStyle.Primary, Command.Update, !s.ActionsBusy);
            }
            return card;
        }

        /// <summary>
        /// With one viewer and no viewer windows, this yields the session sentence followed by
        /// "Cylavel opens again by itself.". That last sentence is always included.
        /// </summary>
        internal static string UpdateQuestion(int viewers, bool windows) {
            List<string> parts = new List<string>();
            if (viewers > 0) parts.Add("A device is connected to this computer; updating ends its session.");
            if (windows) parts.Add("The Cylavel viewer windows on this computer will close.");
            parts.Add("Cylavel opens again by itself.");
            return string.Join(" ", parts);
        }

        /// <summary>One offer per release, repeated no more than daily and never while a viewer is connected.</summary>
        internal static bool UpdateNoticeDue(HostInfo info, bool visible, string version, long atMs, long nowMs) {
            // Due only when the window is hidden and the offer is unsnoozed with no viewers. A new
            // version is due at once, while the same version needs 24 hours since atMs: 10 hours
            // ago gives false, and 25 hours gives true.
            return !visible && HasUpdate(info) && !info.update.snoozed && info.viewers <= 0
                && (version != info.update.latest || nowMs - atMs >= 24L * 60 * 60 * 1000);
        }

        /// <summary>
        /// "2.4.0-beta.1" becomes "2.4.0". Null or empty input returns null, which callers use to
        /// hide the version.
        /// </summary>
        internal static string ShortVersion(string version) {
            if (string.IsNullOrEmpty(version)) return null;
            int dash = version.IndexOf('-');
            // A pre-release suffix stays off the button.
            return dash >= 0 ? version.Substring(0, dash) : version;
        }

        private static void Set(CardOneModel c, int state, Ink dot, string status, string detail, ButtonModel button) {
            c.State = state; c.Dot = dot; c.Status = status; c.Detail = detail; c.Button = button;
        }

        private static CardOneModel CardOne(Snapshot s, bool paired, bool removed) {
            HostInfo info = s.Info;
            var c = new CardOneModel {
                Title = paired && !string.IsNullOrEmpty(info.deviceName) ? info.deviceName : s.MachineName,
                Error = s.HostError
            };
            bool button = !s.ActionsBusy;
            long now = s.NowMs;
            RuntimeInfo rt = s.Runtime;
            // The runtime report must belong to this device and be under 10 seconds old. Otherwise
            // a stale report from an earlier process could mark the host live.
            bool live = s.Running && paired && rt != null && rt.deviceId == info.deviceId
                        && now - rt.updatedAtMs < 10000;
            // Online needs a recent heartbeat, not just a running process.
            bool online = live && rt.signalingReady && now - rt.lastHeartbeatMs < OnlineWindowMs;
            ButtonModel stopHost = new ButtonModel("Stop host", ButtonStyle.Secondary, Command.StopHost, button);
            // The first matching branch wins, so the order sets priority. A status error outranks
            // everything, and a removed computer outranks a running one. States 11–13 are reached
            // only when the host is running and not stopping.
            if (s.StatusError != null) Set(c, 1, Ink.Error, "Host could not be checked", s.StatusError, null);
            else if (s.Store && s.LegacyInstalled)
                Set(c, 3, Ink.Warning, "Offline · another Cylavel is installed",
                    "The download from cylavel.com is also installed. Remove it in Settings > Apps > Installed apps to use this edition.",
                    new ButtonModel("Start host", ButtonStyle.Primary, Command.StartHost, false));
            else if (removed) Set(c, 4, Ink.Warning, "Removed from your account", "This computer was removed in the dashboard. Link it again below.", null);
            else if (info == null) Set(c, 5, Ink.Muted, "Checking…", null, null);
            else if (!paired) Set(c, 6, Ink.Muted, "Not linked", "Link this computer below to reach it from your other devices.", null);
            else if (s.Stopping && s.Running) Set(c, 7, Ink.Muted, "Stopping…", null, new ButtonModel("Stop host", ButtonStyle.Secondary, Command.StopHost, false));
            else if (s.RestartIn != null && !s.Running) Set(c, 8, Ink.Warning, "Restarting…", string.Format(System.Globalization.CultureInfo.InvariantCulture, "The host stopped unexpectedly and starts again in {0} s.", s.RestartIn.Value), stopHost);
            else if (!s.Running) Set(c, 10, Ink.Muted, "Offline · host stopped", "Start the host to make this computer available.", new ButtonModel("Start host", ButtonStyle.Primary, Command.StartHost, button && info.signalingConfigured));
            else if (online) Set(c, 11, Ink.Success, "Online · ready to connect", "Connect from cylavel.com or the Cylavel app on your other devices.", stopHost);
            else if (s.RunningSinceMs <= 0 || now - s.RunningSinceMs < 30000) Set(c, 12, Ink.Warning, "Starting…", "Connecting to Cylavel.", stopHost);
            else Set(c, 13, Ink.Warning, "Offline · no connection to Cylavel", "Check the internet connection. The host keeps trying.", stopHost);
            // State 1 already shows the status error as its detail, so the host error line is
            // cleared. The missing-settings warning appears only when no other error occupies the
            // line.
            if (c.State == 1) {
                c.Error = null;
            } else if (c.Error == null && paired && !removed && !info.signalingConfigured) {
                c.Error = NoConnectionSettings;
            }
            bool reachWarning = false;
            // Reachability is shown only in state 11. Reaching that state requires a non-null
            // runtime report.
            string reach = c.State == 11 && rt.reachability != null ? rt.reachability.Line(out reachWarning) : null;
            if (reach != null) { c.Reach = reach; c.ReachWarning = reachWarning; c.ReachInk = reachWarning ? Ink.Warning : Ink.Success; }
            // States 1, 3 and 4 share the tray summary "Needs attention". States 10 and 13 both
            // read "Offline".
            switch (c.State) {
                case 11: c.Short = "Online"; break;
                case 12: c.Short = "Starting…"; break;
                case 10: case 13: c.Short = "Offline"; break;
                case 6: c.Short = "Not linked"; break;
                case 7: c.Short = "Stopping…"; break;
                case 8: c.Short = "Restarting…"; break;
                case 5: c.Short = "Checking…"; break;
                default: c.Short = "Needs attention"; break;
            }
            return c;
        }

        private static CardTwoModel CardTwo(Snapshot s, int one, bool linked, string email) {
            HostInfo info = s.Info;
            bool button = !s.ActionsBusy;
            var c = new CardTwoModel { Error = s.AccountError, LinkEnabled = button };
            // Card one states 1 (status error) and 3 (other edition installed).
            if (one == 1 || one == 3) {
                // Linking cannot work while the host is missing or unavailable, so sign-in is shown disabled.
                c.State = 'J';
                c.Title = "Link this computer";
                c.Detail = SignInDetail;
                c.Button = new ButtonModel("Sign in to link…", ButtonStyle.Primary, Command.SignIn, false);
                return c;
            }
            // Unlinking is checked before linked because the host still reports paired until the
            // unlink completes.
            if (s.Unlinking) { c.State = 'G'; c.Title = "Unlinking…"; c.Button = new ButtonModel("Unlink…", ButtonStyle.Secondary, Command.Unlink, false); return c; }
            if (linked) {
                c.State = 'F';
                c.Title = email != null ? "Linked to " + email : "Linked to your Cylavel account";
                c.Detail = "Manage your computers and plan in the dashboard.";
                c.Button = new ButtonModel("Unlink…", ButtonStyle.Secondary, Command.Unlink, button);
                return c;
            }
            // Finishing comes before the browser-wait check, so saving the link replaces the
            // waiting view. Its Cancel button is disabled.
            if (s.Finishing) { c.State = 'C'; c.Title = "Linking…"; c.Detail = "Saving the link on this computer."; c.Button = new ButtonModel("Cancel", ButtonStyle.Secondary, Command.CancelLink, false); return c; }
            if (info != null && info.link != null && info.link.state == "waiting") {
                c.State = 'B';
                c.Title = "Waiting for your browser…";
                c.Detail = "Sign in there and choose Link computer. This can take up to ten minutes.";
                c.Link = "Open the page again";
                c.LinkCommand = Command.OpenLinkPage;
                c.Button = new ButtonModel("Cancel", ButtonStyle.Secondary, Command.CancelLink, button);
                return c;
            }
            // While a code is being checked, the code row stays visible but disabled.
            if (s.CheckingCode) {
                c.State = 'E'; c.Title = "Linking…"; c.Detail = "Checking the code with your account.";
                c.CodeRow = true; c.CodeEnabled = false; c.CodeButton = new ButtonModel("Link", ButtonStyle.Primary, Command.Link, false);
                return c;
            }
            if (s.CodeEntry) {
                // A pending account error switches the code-entry view to state 'H' while keeping
                // the code row active. The same rule applies to the sign-in view below.
                c.State = s.AccountError != null ? 'H' : 'D';
                c.Title = "Link with a pairing code";
                c.Detail = "In your dashboard, choose Add computer, then enter its code here.";
                c.CodeRow = true; c.CodeEnabled = button; c.CodeButton = new ButtonModel("Link", ButtonStyle.Primary, Command.Link, button);
                c.Link = "Sign in instead"; c.LinkCommand = Command.SignInInstead;
                return c;
            }
            c.State = s.AccountError != null ? 'H' : 'A';
            c.Title = "Link this computer";
            c.Detail = SignInDetail;
            c.Link = "Use a pairing code instead"; c.LinkCommand = Command.UseCode;
            c.Button = new ButtonModel("Sign in to link…", ButtonStyle.Primary, Command.SignIn, button);
            return c;
        }

        /// <summary>
        /// The firewall and GPU priority rows always offer their button when not ready. The
        /// controller row offers one only when ControllerSetupAvailable.
        /// </summary>
        private static List<SetupRowModel> SetupRows(Snapshot s) {
            bool button = !s.ActionsBusy;
            return new List<SetupRowModel> {
                Row("Windows Firewall", s.FirewallReady, "Allowed", "Needs approval", "Allow…", Command.AllowFirewall, "Lets your other devices connect to this computer directly.", true, button),
                Row("GPU priority", s.PriorityInstalled, "Installed", "Not installed", "Install…", Command.InstallPriority, "Keeps the stream smooth while a game uses the graphics card.", true, button),
                Row("Controller driver", s.ControllerInstalled, "Installed", "Not installed", "Install…", Command.InstallController, "Lets you use game controllers from your other devices (Pro and Lifetime).", s.ControllerSetupAvailable, button)
            };
        }

        private static SetupRowModel Row(string label, bool ready, string yes, string no, string action,
            Command command, string tip, bool offered, bool enabled) {
            // A row has no button once the item is ready or when it is not offered.
            return new SetupRowModel {
                Label = label, Ready = ready, Status = ready ? yes : no, Tip = tip,
                Button = ready || !offered ? null : new ButtonModel(action, ButtonStyle.Secondary, command, enabled)
            };
        }

        private static List<MenuItemModel> Menu(WindowModel m, bool linked, bool busy) {
            int one = m.One.State;
            // States 7, 8, 11, 12 and 13 count as running. These are Stopping, Restarting, Online,
            // Starting and Offline with no connection.
            bool running = one == 7 || one == 8 || one >= 11;
            var items = new List<MenuItemModel> {
                Item(m.One.Status, false, Command.None),
                Item(m.Account, false, Command.None),
                Separator(),
                Item("Open Cylavel", true, Command.OpenWindow),
                Item("Connect to a computer…", true, Command.ConnectViewer),
                Item("Open dashboard", true, Command.OpenDashboard),
                Separator(),
                running ? Item("Stop host", !busy && one != 7, Command.StopHost) : Item("Start host", linked && !busy && one == 10, Command.StartHost),
                Item("Diagnostics…", true, Command.Diagnostics),
                Separator(),
                Item("Quit Cylavel", true, Command.Quit)
            };
            // Index 3 is just after the first separator, so the update entry appears above "Open
            // Cylavel".
            if (m.UpdateMenu != null) items.Insert(3, Item(m.UpdateMenu, !busy, Command.Update));
            return items;
        }

        private static MenuItemModel Item(string text, bool enabled, Command command) {
            return new MenuItemModel { Text = text, Enabled = enabled, Command = command };
        }
        private static MenuItemModel Separator() { return new MenuItemModel { Separator = true }; }
    }

    /// <summary>Restart delays for the host process: 1, 2, 5, 15, then 30 seconds; exit code 75 restarts after 1 second.</summary>
    internal static class Supervision {
        private static readonly int[] Delays = { 1, 2, 5, 15, 30 };

        /// <summary>
        /// Exit code 75 always restarts after 1 second. Otherwise quickExits is clamped into the
        /// table: 0 gives 1 s, 3 gives 15 s, and 7 or −2 give 30 s and 1 s.
        /// </summary>
        internal static int Delay(int quickExits, int exitCode) {
            if (exitCode == 75) return 1;
            return Delays[Math.Min(Math.Max(0, quickExits), Delays.Length - 1)];
        }
    }

    internal static class Preferences {
        // HKCU\Software\Cylavel\Dashboard: small UI state.
        const string Key = @"Software\Cylavel\Dashboard";

        private static bool Flag(string name) {
            // True only when the stored value equals the boxed integer 1. A missing key, a missing
            // value, another type or any exception gives false.
            try { using (var k = Registry.CurrentUser.OpenSubKey(Key)) return k != null && Equals(1, k.GetValue(name)); }
            catch (Exception) { return false; }
        }
        private static void SetFlag(string name, bool value) {
            // Stores the flag as a DWORD of 1 or 0 and creates the key when needed. Failures are
            // ignored, so the flag silently keeps its old value.
            try { using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue(name, value ? 1 : 0, RegistryValueKind.DWord); }
            catch (Exception) { }
        }

        internal static bool TrayNoticeShown { get { return Flag("TrayNoticeShown"); } set { SetFlag("TrayNoticeShown", value); } }
        internal static bool BorderlessRequested { get { return Flag("BorderlessRequested"); } set { SetFlag("BorderlessRequested", value); } }
        /// <summary>Whether the host was running when an update started.</summary>
        internal static bool UpdateHostWasRunning { get { return Flag("UpdateHostWasRunning"); } set { SetFlag("UpdateHostWasRunning", value); } }

        // What was last offered and when, so a refusal is respected without being permanent.
        internal static string UpdateNoticeVersion {
            get {
                try { using (var k = Registry.CurrentUser.OpenSubKey(Key)) return k == null ? null : k.GetValue("UpdateNoticeVersion") as string; }
                catch (Exception) { return null; }
            }
        }
        internal static long UpdateNoticeAtMs {
            get {
                // Returns 0 when the key or value is missing or cannot be converted.
                try { using (var k = Registry.CurrentUser.OpenSubKey(Key)) return k == null ? 0 : Convert.ToInt64(k.GetValue("UpdateNoticeAtMs", 0), System.Globalization.CultureInfo.InvariantCulture); }
                catch (Exception) { return 0; }
            }
        }
        /// <summary>
        /// Writes the version and the timestamp together. The timestamp is stored as a QWORD, so
        /// millisecond values fit without truncation.
        /// </summary>
        internal static void SaveUpdateNotice(string version, long atMs) {
            try { using (var k = Registry.CurrentUser.CreateSubKey(Key)) {
                k.SetValue("UpdateNoticeVersion", version, RegistryValueKind.String);
                k.SetValue("UpdateNoticeAtMs", atMs, RegistryValueKind.QWord);
            } } catch (Exception) { }
        }
    }
}
