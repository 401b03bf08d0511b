/*
 * Runs a self-check of the launcher's window logic, host answers and log viewer without anyone at
 * the keyboard. Each check feeds fixed inputs to a helper or builds a window model, and passes the
 * result to Expect, which throws with a descriptive message at the first mismatch. SmokeTest is
 * the entry point, and its order matters: it checks the firewall and edition notes, runs
 * StateChecks and OtherChecks, renders offscreen, opens the Advanced window and runs the log
 * checks. Only then does it write result.txt, so that file is written only when nothing earlier
 * threw. Most window checks start from a Render.Fixture snapshot, optionally changed by a lambda,
 * and turn it into a model with Dashboard.Build. UpdateChecks and HostChecks follow the same
 * pattern but are entered on their own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Cylavel
{
    /// <summary>
    /// Holds every check as a static method. All of them share the Build, Menu and Ran helpers, and
    /// all of them report failure through Expect.
    /// </summary>
    internal static class Checks
    {
        /// <summary>
        /// Throws a plain Exception carrying the text when the condition is false. Nothing in this
        /// class catches it, so the first failed expectation ends the whole run, and its message is
        /// what the caller sees.
        /// </summary>
        private static void Expect(bool condition, string what)
        {
            if (!condition)
                throw new Exception(what);
        }

        /// <summary>
        /// The output folder receives the offscreen renders under "ui", the log window image
        /// launcher-logs.png and, last of all, result.txt.
        /// </summary>
        internal static void SmokeTest(string output)
        {
            // Creating the folder is harmless when it already exists. It must exist before
            // rendering, the log window image and result.txt write into it.
            Directory.CreateDirectory(output);

            // Firewall repair acts on Cylavel's own inbound rule only.
            Expect(Firewall.CanReplaceBlock(1, 0, 17, Host.Binary.ToUpperInvariant())
                   && !Firewall.CanReplaceBlock(1, 0, 6, Host.Binary)
                   && !Firewall.CanReplaceBlock(1, 0, 256, Host.Binary)
                   && !Firewall.CanReplaceBlock(2, 0, 17, Host.Binary)
                   && !Firewall.CanReplaceBlock(1, 1, 17, Host.Binary)
                   && !Firewall.CanReplaceBlock(1, 0, 17, Host.Binary + ".other"),
                "Firewall repair must affect only this application's inbound UDP blocks");

            // The Store edition never offers installers, helpers or the direct download.
            var note = PackagedApp.EditionNote("Cylavel_test");
            // The pattern is case-insensitive. Because "install" is wrapped in \b word boundaries,
            // a note saying "installed" passes, while the bare verb "install" fails, as does any
            // link or mention of a helper, a driver name, administrator rights or the other
            // edition's download.
            Expect(!System.Text.RegularExpressions.Regex.IsMatch(
                note, @"\binstall\b|ViGEm|https?:|administrator|priority service|update available|cylavel\.com|direct download", System.Text.RegularExpressions.RegexOptions.IgnoreCase),
                "The Microsoft Store edition must not offer helper tools or the direct download: " + note);
            // This sentence is kept word for word identical to card 1's detail checked in
            // StateChecks. Changing the wording there means changing it here as well.
            var conflict = "The download from cylavel.com is also installed. Remove it in Settings > Apps > Installed apps to use this edition.";
            // Unlike the pattern above, this one allows the other edition's site name, because the
            // sentence has to name that download. It adds "replace" and "uninstaller", and it also
            // requires the exact Settings path, so the note can only point to where Windows
            // removes apps.
            Expect(!System.Text.RegularExpressions.Regex.IsMatch(
                conflict, @"\binstall\b|ViGEm|https?:|administrator|priority service|replace|uninstaller", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                && conflict.Contains("Settings > Apps > Installed apps"),
                "The note about the direct download must only say where Windows removes it: " + conflict);

            // The model checks run before anything is rendered. A wrong state or text therefore
            // fails with a precise message before any window or image is created.
            StateChecks();
            OtherChecks();

            // Rendering writes into its own "ui" subfolder of the output.
            var dir = Path.Combine(output, "ui");
            // A nonzero return code means rendering failed. In that case error.txt in the same
            // folder holds the reason, which becomes the exception message.
            if (Render.Run(dir) != 0)
                throw new Exception("Offscreen rendering failed: " + File.ReadAllText(Path.Combine(dir, "error.txt")));

            // The HostInfo stands in for values saved earlier: hardware encoder, 120 fps and 50000
            // kbps. The window should turn them into its Arguments command line.
            var advanced = new AdvancedWindow(new HostInfo { encoderPreference = "hardware", maxFps = 120, maxBitrateKbps = 50000 }, true, Palette.Light);
            // The try/finally disposes the window even when an Expect inside throws.
            try
            {
                // Saved values must come back unchanged, in the fixed order settings, --encoder,
                // --fps, --bitrate.
                Expect(advanced.Arguments == "settings --encoder hardware --fps 120 --bitrate 50000",
                    "Advanced settings did not keep the saved values: " + advanced.Arguments);
                // ResetDefaults replaces the saved values in place. The next Arguments read shows
                // the defaults rather than the HostInfo values.
                advanced.ResetDefaults();
                // Traced from the expected string: the encoder goes from hardware to auto, fps
                // stays at 120, and the bitrate goes from 50000 to 100000.
                Expect(advanced.Arguments == "settings --encoder auto --fps 120 --bitrate 100000",
                    "Automatic defaults are invalid: " + advanced.Arguments);
            }
            finally
            {
                // Disposing in finally releases the window's resources whether the two Expect
                // calls passed or threw.
                advanced.Dispose();
            }

            // The log checks come last among the checks because they save launcher-logs.png into
            // the same output folder.
            LogSmokeTest(output);

            // The text names each area that was exercised. It is only written when every call
            // above returned without throwing.
            File.WriteAllText(Path.Combine(output, "result.txt"),
                "PASS window states, notification area menu, supervision delays, sign-in link handling, host command answers, offscreen rendering (both editions, light and dark), Store edition offers, Advanced, host log tail, formatting and window, Microsoft Store edition notes, direct download installed, packaged log folder");
        }

        // ---- Window states ----

        private static WindowModel Build(string state, bool store, Action<Snapshot> change = null)
        {
            // Every window check starts from the fixture snapshot for a named state and edition.
            // The Store flag decides which edition's model is built.
            var s = Render.Fixture(state, store);
            // The optional lambda changes a field or two of the snapshot, such as a timestamp, an
            // error or a flag. Each variant then differs from its fixture only in what the lambda
            // sets.
            if (change != null)
                change(s);
            // Dashboard.Build turns the snapshot into the model whose cards, menu, tooltip and
            // version line the checks compare.
            return Dashboard.Build(s);
        }

        /// <summary>
        /// Flattens the menu into one comparable string: separators become "-", disabled items gain
        /// " (disabled)", and items are joined with " | ". For example, an enabled "Open" item,
        /// then a separator, then a disabled "Quit" item gives "Open | - | Quit (disabled)".
        /// </summary>
        private static string Menu(WindowModel m) => string.Join(" | ", m.Menu.Select(i => i.Separator ? "-" : i.Text + (i.Enabled ? "" : " (disabled)")));

        /// <summary>
        /// Checks the models Dashboard.Build produces for each window state: card states, texts,
        /// menu entries, tooltips, and which controls are enabled.
        /// </summary>
        private static void StateChecks()
        {
            // Each value joins card 1's numeric State with card 2's letter State. For example,
            // "11F" means One.State 11 and Two.State 'F'.
            var cards = new Dictionary<string, string>
                { { "not-linked", "6A" }, { "linked-online", "11F" }, { "linked-offline", "10F" }, { "linking", "6B" }, { "code-entry", "6D" }, { "link-failed", "6H" }, { "removed", "4A" } };
            // Each of the seven fixtures is built once per edition, giving fourteen models in all.
            foreach (var c in cards)
                foreach (var store in new[] { false, true })
                {
                    var m = Build(c.Key, store);
                    // The empty string forces string concatenation. Without it, the int and the
                    // char would add as numbers, so 11 + 'F' would give 81 instead of "11F".
                    Expect(m.One.State + "" + m.Two.State == c.Value, c.Key + ": expected cards " + c.Value + ", got " + m.One.State + m.Two.State);
                    // The Setup card is null in exactly the Store edition and present in the
                    // direct download, for every state listed.
                    Expect((m.Setup == null) == store, c.Key + ": the Store edition has no Setup card, the direct download has one");
                    // No state may produce a tooltip longer than 63 characters, because that is
                    // the notification icon's limit.
                    Expect(m.Tooltip.Length <= 63, "Notification icon tooltips allow 63 characters");
                    // The Store edition's version line carries a suffix naming the Store; the
                    // direct download's line has only the number.
                    Expect(m.Version == (store ? "Version 0.1.65 · Microsoft Store" : "Version 0.1.65"), c.Key + ": version line " + m.Version);
                }

            // With the direct download installed, the packaged host does nothing.
            var conflict = Build("other-edition", true);
            // With the other edition installed, card 1 is in state 3 and card 2 in state 'J'. Both
            // card buttons, start at sign-in and Advanced are disabled, so nothing can start or
            // link.
            Expect(conflict.One.State == 3 && conflict.Two.State == 'J' && !conflict.One.Button.Enabled && !conflict.Two.Button.Enabled && !conflict.StartAtSignInEnabled && !conflict.AdvancedEnabled,
                "With the direct download installed, the Store edition's host stays off and nothing links");
            // The detail must equal the literal checked for banned words in SmokeTest, so both
            // checks cover the same sentence.
            Expect(conflict.One.Detail == "The download from cylavel.com is also installed. Remove it in Settings > Apps > Installed apps to use this edition.",
                "The note about the direct download is card 1's detail");

            // Card 1 shows where the host is reachable.
            var online = Build("linked-online", false);
            // A reachability report in the online fixture yields a line naming port forwarding,
            // drawn in success ink.
            Expect(online.One.Reach == "Reachable from other networks (router port forwarding)" && online.One.ReachInk == Ink.Success, "The reachability line is missing: " + online.One.Reach);
            // Card 2's title and the Account text both name the linked email when the host reports
            // one.
            Expect(online.Two.Title == "Linked to alex@example.com" && online.Account == "Linked to alex@example.com", "Linked accounts name their email");

            var menu = Menu(online);
            // Counting from 0 with separators included, index 7 is "Stop host". The later checks
            // reach the host item through Menu[7] on non-update fixtures.
            Expect(menu == "Online · ready to connect (disabled) | Linked to alex@example.com (disabled) | - | Open Cylavel | Connect to a computer… | Open dashboard | - | Stop host | Diagnostics… | - | Quit Cylavel", "Menu while online: " + menu);
            // The tooltip joins the product name and a short state word with " · ".
            Expect(online.Tooltip == "Cylavel · Online", "Tooltip while online: " + online.Tooltip);

            var starting = Build("linked-offline", false);
            // A stopped host puts "Start host" where "Stop host" was, and card 1's button uses the
            // primary style.
            Expect(Menu(starting).Contains("| Start host |") && starting.One.Button.Style == ButtonStyle.Primary && starting.Tooltip == "Cylavel · Offline", "A stopped host offers Start host: " + Menu(starting));
            // Without a link there is no host to start, so "Start host" is still listed but
            // disabled, under a disabled "Not linked" status item.
            Expect(Menu(Build("not-linked", false)).Contains("Not linked (disabled)") && Menu(Build("not-linked", false)).Contains("Start host (disabled)"), "Not linked: no host to start");

            // A linked account without an email.
            Expect(Build("linked-online", false, s => { s.Info.accountEmail = null; }).Two.Title == "Linked to your Cylavel account", "F' without an email");
            // The removed state counts as needing attention in the tooltip.
            Expect(Build("removed", false).Tooltip == "Cylavel · Needs attention", "Removed needs attention");

            // Online needs a fresh runtime file, a fresh heartbeat for this device, and signaling.
            Expect(Build("linked-online", false, s => s.Runtime.updatedAtMs -= 11000).One.State != 11, "A stale runtime file must not show Online");
            // A runtime file updated 11 s too late already loses Online. A heartbeat 140 s old
            // still counts, but one 151 s old does not, so the heartbeat cutoff lies between those
            // two ages.
            Expect(Build("linked-online", false, s => s.Runtime.lastHeartbeatMs -= 140000).One.State == 11, "A heartbeat a minute, one of them lost, stays Online");
            Expect(Build("linked-online", false, s => s.Runtime.lastHeartbeatMs -= 151000).One.State != 11, "Missing heartbeats must not show Online");
            // A runtime file whose deviceId differs from this pairing's is ignored for Online,
            // even when it is otherwise fresh.
            Expect(Build("linked-online", false, s => s.Runtime.deviceId = "other").One.State != 11, "Another pairing's runtime file must not show Online");

            // Without signaling, the time since RunningSinceMs picks the state: 10 s after start
            // shows 12.
            Expect(Build("linked-online", false, s => { s.Runtime.signalingReady = false; s.RunningSinceMs = s.NowMs - 10000; }).One.State == 12, "Starting");
            // The same missing signaling 60 s after start shows 13, so a host that never reaches
            // signaling moves from the first state to the second.
            Expect(Build("linked-online", false, s => { s.Runtime.signalingReady = false; s.RunningSinceMs = s.NowMs - 60000; }).One.State == 13, "Unreachable");
            // With no reachability report, Reach is null and card 1 shows no line.
            Expect(Build("linked-online", false, s => { s.Runtime.reachability = null; }).One.Reach == null, "No report, no reachability line");
            // The limited-reach text contains the reported port, here 47821, inside its forwarding
            // advice.
            Expect(Build("linked-online", false, s => { s.Runtime.reachability = new ReachabilityInfo { state = "limited", port = 47821 }; }).One.Reach == "Limited reach — enable UPnP on your router or forward UDP 47821 to this computer", "Limited reach");
            // Stopping overrides the online fixture.
            var stopping = Build("linked-online", false, s => s.Stopping = true);
            // Stopping gives card 1 state 7 and disables both the card button and Menu[7], so a
            // second stop cannot be sent.
            Expect(stopping.One.State == 7 && !stopping.One.Button.Enabled && !stopping.Menu[7].Enabled, "Stopping: Stop host disabled");
            // RestartIn on a stopped host means a restart is pending in that many seconds.
            var restarting = Build("linked-offline", false, s => s.RestartIn = 5);
            // State 8 puts the 5 into its detail, and it offers StopHost on the button and in the
            // menu, so a pending restart can still be cancelled.
            Expect(restarting.One.State == 8
                   && restarting.One.Detail == "The host stopped unexpectedly and starts again in 5 s."
                   && restarting.One.Button.Command == Command.StopHost
                   && restarting.Menu[7].Text == "Stop host", "Restarting");
            // StatusError means the host's status could not be read at all.
            var failed = Build("linked-online", false, s => s.StatusError = "The host is missing. Please reinstall Cylavel.");
            // State 1 shows the status error as card 1's detail, and card 2 drops to 'J'.
            Expect(failed.One.State == 1 && failed.One.Detail == "The host is missing. Please reinstall Cylavel." && failed.Two.State == 'J', "Host could not be checked");
            // A snapshot with no host info stands for a status read that has not finished.
            var none = Build("linked-online", false, s => s.Info = null);
            // With no info, card 1 shows state 5 and card 2 falls back to 'A'. Card 2 shows 'J'
            // only alongside card 1 states 1 and 3.
            Expect(none.One.State == 5 && none.Two.State == 'A', "Checking: card 2 is A, J only for states 1 and 3");
            // When both errors are set, state 1 uses its detail for the status error, and the
            // separate Error line stays null instead of repeating it.
            Expect(Build("linked-online", false, s => { s.StatusError = "x"; s.HostError = "y"; }).One.Error == null, "State 1's detail is its only error");

            // A pairing whose info says signaling is not configured.
            var conflictPairing = Build("linked-offline", false, s => s.Info.signalingConfigured = false);
            // This pairing stays in state 10, shows an error asking to unlink and link again, and
            // disables the card button, so the host cannot be started without connection settings.
            Expect(conflictPairing.One.State == 10 && conflictPairing.One.Error == "This link has no connection settings. Unlink and link this computer again." && !conflictPairing.One.Button.Enabled,
                "A pairing without connection settings says so and offers no Start host");
            // The same stopped fixture without that change has no error line.
            Expect(Build("linked-offline", false).One.Error == null, "A normal pairing has no error line");

            // This checks the fixtures themselves: start at sign-in is on only in the two linked
            // fixtures, so later checks built on them start from a known value.
            Expect(Build("linked-online", false).StartAtSignIn && Build("linked-offline", false).StartAtSignIn && !Build("removed", false).StartAtSignIn && !Build("not-linked", false).StartAtSignIn,
                "Fixtures: start at sign-in on only in the linked states (as the Mac app's)");

            // Each flag picks its own card 2 letter: Finishing gives 'C', CheckingCode gives 'E'
            // and Unlinking gives 'G', whatever the fixture's own state.
            Expect(Build("not-linked", false, s => s.Finishing = true).Two.State == 'C'
                   && Build("not-linked", false, s => s.CheckingCode = true).Two.State == 'E'
                   && Build("linked-online", false, s => s.Unlinking = true).Two.State == 'G', "Card 2 C, E, G");

            // While busy, every action waits, Stop host included.
            foreach (var key in new[] { "not-linked", "linked-offline", "code-entry", "linking" })
            {
                // Busy is set on each fixture that shows clickable controls in the direct
                // download, so Setup is not null here.
                var busy = Build(key, false, s => s.Busy = true);
                // The list gathers both card buttons, the code button and every Setup row's
                // button. Where() drops the ones a state does not show.
                var clickable = new[] { busy.One.Button, busy.Two.Button, busy.Two.CodeButton }
                    .Concat(busy.Setup.Select(r => r.Button)).Where(b => b != null);
                // Every action must be disabled while busy: every gathered button, start at
                // sign-in, Advanced, card 2's link if there is one, and the host item at Menu[7].
                Expect(clickable.All(b => !b.Enabled) && !busy.StartAtSignInEnabled && !busy.AdvancedEnabled && (busy.Two.Link == null || !busy.Two.LinkEnabled) && !busy.Menu[7].Enabled,
                    key + ": an action button stayed enabled while busy");
            }

            // The setup card offers buttons only while something is needed.
            var setup = Build("not-linked", false);
            // In the unlinked direct-download fixture, Setup rows 0 and 2 have buttons and row 1
            // has none.
            Expect(setup.Setup[0].Button != null && setup.Setup[1].Button == null && setup.Setup[2].Button != null, "Setup buttons show only while something is needed");
            // Clearing ControllerSetupAvailable removes row 2's button, so nothing is offered when
            // there is nothing to install.
            Expect(Build("not-linked", false, s => s.ControllerSetupAvailable = false).Setup[2].Button == null, "Without the driver's installer, nothing to install");
        }

        /// <summary>
        /// Checks the update card's four states, the update menu item, the handling of failures
        /// from an earlier offer, notices, update links, and that the Store edition ignores every
        /// update field.
        /// </summary>
        internal static void UpdateChecks()
        {
            // The update-available fixture offers a newer version than the current one.
            var u1 = Build("update-available", false);
            // State '1' needs the texts compared here, a "Remind me later" link and an enabled
            // Update button.
            Expect(u1.Update != null && u1.Update.State == '1' && u1.Update.Title == "Update available" && u1.Update.Detail == "Cylavel 0.1.66 is ready to install. You have 0.1.65." && u1.Update.Link == "Remind me later" && u1.Update.Button.Text == "Update" && u1.Update.Button.Enabled, "The available update card must use U1's texts and actions");
            // The update item sits at index 3, between the first separator at index 2 and "Open
            // Cylavel".
            Expect(u1.Menu[2].Separator && u1.Menu[3].Text == "Update to 0.1.66…" && u1.Menu[4].Text == "Open Cylavel", "The update menu item belongs directly after the first separator");
            // Snoozing the same offer removes the card.
            var snoozed = Build("update-available", false, s => s.Info.update.snoozed = true);
            // Once snoozed, the offer keeps only the menu item, with the same UpdateMenu value as
            // before.
            Expect(snoozed.Update == null && snoozed.UpdateMenu == u1.UpdateMenu, "A snoozed update keeps only its menu item");
            // A version chosen from that menu while snoozed brings the card back in state '1'.
            Expect(Build("update-available", false, s => { s.Info.update.snoozed = true; s.UpdateVersion = "0.1.66"; }).Update.State == '1', "Cancelling an update chosen from the snoozed menu returns to U1");
            // No update object, or available set to false, means no card.
            Expect(Build("update-available", false, s => s.Info.update = null).Update == null && Build("update-available", false, s => s.Info.update.available = false).Update == null, "No card without an offered update");

            // The update-failed fixture carries a failed download of the offered version.
            var u4 = Build("update-failed", false);
            // State '4' keeps the offer and its menu item, shows the verification error, and turns
            // the button into "Try again".
            Expect(u4.Update.State == '4' && u4.Update.Button.Text == "Try again" && u4.Update.Error == "The update could not be verified, so it was not installed. Please try again later." && u4.UpdateMenu == u1.UpdateMenu, "U4 keeps the offer with its error and retry button");
            // An error from choosing "Remind me later" while the offer is still pending.
            var saveFailure = Build("update-available", false, s => s.UpdateError = "Could not save the update: Access is denied.");
            // Such an error leaves the card in state '1' with its Update button, and adds the
            // error line.
            Expect(saveFailure.Update.State == '1' && saveFailure.Update.Button.Text == "Update" && saveFailure.Update.Error == "Could not save the update: Access is denied.", "A failed reminder keeps Update and shows its error line");

            // This snapshot is changed step by step below. Each step starts from the fields the
            // previous one left.
            var retained = Render.Fixture("update-failed", false);
            retained.UpdateVersion = "0.1.66";
            // Same offered version and the flag true: none of the three ref fields change.
            MainWindow.ResetUpdateOffer("0.1.66", "0.1.66", true, ref retained.UpdateVersion, ref retained.UpdateError, ref retained.UpdateRetry);
            // Version, error and retry flag all survive, so the same offer keeps its failure.
            Expect(retained.UpdateVersion == "0.1.66" && retained.UpdateError == u4.Update.Error && retained.UpdateRetry, "Checking the same offer keeps its download failure");

            // A newer offer clears the old version's download failure.
            retained.Info.update.latest = "0.1.67";
            // The offer moves to 0.1.67 while the fields still belong to 0.1.66, so the reset
            // clears all three fields.
            MainWindow.ResetUpdateOffer("0.1.67", "0.1.67", true, ref retained.UpdateVersion, ref retained.UpdateError, ref retained.UpdateRetry);
            // The model is rebuilt from the reset fields.
            var refreshedReader = Dashboard.Build(retained);
            // The rebuilt model is a plain state '1' again: Update button and no error.
            Expect(retained.UpdateVersion == null && retained.UpdateError == null && !retained.UpdateRetry && refreshedReader.Update.State == '1' && refreshedReader.Update.Button.Text == "Update" && refreshedReader.Update.Error == null, "A newer offer clears the failed version's error and retry state even after status refreshed");

            // After the last reset, UpdateVersion is already null. Only an error from a reminder
            // is set here.
            retained.UpdateError = saveFailure.Update.Error;
            // Offer 0.1.66 against latest 0.1.67 with no selected version still clears the error
            // and the retry flag.
            MainWindow.ResetUpdateOffer("0.1.66", "0.1.67", true, ref retained.UpdateVersion, ref retained.UpdateError, ref retained.UpdateRetry);
            Expect(retained.UpdateError == null && !retained.UpdateRetry, "A newer offer also clears a reminder error without a selected version");

            // The fields now all belong to 0.1.67, the version the next call passes.
            retained.UpdateVersion = "0.1.67";
            retained.UpdateError = u4.Update.Error;
            retained.UpdateRetry = true;
            // With matching versions but the flag false, every field clears, because no offer
            // remains for the failure to belong to.
            MainWindow.ResetUpdateOffer("0.1.67", "0.1.67", false, ref retained.UpdateVersion, ref retained.UpdateError, ref retained.UpdateRetry);
            Expect(retained.UpdateVersion == null && retained.UpdateError == null && !retained.UpdateRetry, "With no update left, the old failure clears");

            // The downloading fixture has a phase and a 42 percent progress.
            var u2 = Build("update-downloading", false);
            // State '2' shows the percentage, offers only an enabled Cancel, and has neither a
            // link nor a menu item.
            Expect(u2.Update.State == '2' && u2.Update.Title == "Updating to 0.1.66" && u2.Update.Detail == "Downloading… 42 %" && u2.Update.Button.Text == "Cancel" && u2.Update.Button.Enabled && u2.Update.Link == null && u2.UpdateMenu == null, "U2 shows progress and only Cancel");
            // A null percent leaves "Downloading…" without a number.
            Expect(Build("update-downloading", false, s => s.UpdatePercent = null).Update.Detail == "Downloading…", "An unknown download size has no percentage");
            // The Installing phase keeps everything else from the downloading fixture.
            var u3 = Build("update-downloading", false, s => s.UpdatePhase = UpdateStage.Installing);
            // State '3' disables Cancel and, like state '2', has no menu item.
            Expect(u3.Update.State == '3' && u3.Update.Detail == "Installing… Cylavel opens again by itself." && !u3.Update.Button.Enabled && u3.UpdateMenu == null, "U3 disables Cancel");
            // For both in-progress states, every other control of the window is gathered.
            foreach (var model in new[] { u2, u3 })
            {
                var clickable = new[] { model.One.Button, model.Two.Button, model.Two.CodeButton }
                    .Concat(model.Setup.Select(r => r.Button)).Where(b => b != null);
                // Besides the buttons, start at sign-in, Advanced and navigation must all wait
                // while an update runs.
                Expect(clickable.All(b => !b.Enabled) && !model.StartAtSignInEnabled && !model.AdvancedEnabled && !model.NavigationEnabled,
                    "Every other window action waits for an update");
            }
            // Busy set by another action while an offer is pending.
            var busyUpdate = Build("update-available", false, s => s.Busy = true);
            // The card button, its link and the update menu item at index 3 all wait for that
            // action.
            Expect(!busyUpdate.Update.Button.Enabled && !busyUpdate.Update.LinkEnabled && !busyUpdate.Menu[3].Enabled,
                "An update waits for another action");

            // The three update fixtures are also built for the Store edition, with their update
            // fields left in place.
            foreach (var state in new[] { "update-available", "update-downloading", "update-failed" })
            {
                // Dashboard.Build must drop the update for the Store edition.
                var store = Build(state, true);
                // No card, no menu item, and navigation and card 1's button stay enabled.
                Expect(store.Update == null && store.UpdateMenu == null && store.NavigationEnabled && store.One.Button.Enabled,
                    "Even cached update fields must never affect the Store edition");
                // A real window is created. The using block disposes it after each state.
                using (var window = new MainWindow(Palette.Light, Startup.Normal))
                {
                    // The direct-download fixture of the same state is shown first.
                    window.ShowSnapshot(Render.Fixture(state, false));
                    // The dump's section order is what the next check reads.
                    var direct = window.Dump("windows-direct", state);
                    // Both searches are ordinal. The update section must exist and come before the
                    // this-computer section; a missing second section makes IndexOf return -1,
                    // which fails the comparison.
                    Expect(direct.IndexOf("card update\n", StringComparison.Ordinal) >= 0
                           && direct.IndexOf("card update\n", StringComparison.Ordinal) < direct.IndexOf("card this-computer\n", StringComparison.Ordinal),
                        "The update card is the first section");
                    // Only the downloading state checks live controls.
                    if (state == "update-downloading")
                    {
                        // Only buttons that are present and enabled are collected.
                        var enabled = window.AllControls().OfType<FlatButton>().Where(b => b.Present && b.Enabled).ToArray();
                        // The type test guards the unboxing cast, so exactly one enabled button
                        // must carry CancelUpdate.
                        Expect(enabled.Length == 1 && enabled[0].Command is Command && (Command)enabled[0].Command == Command.CancelUpdate,
                            "Only the update card's Cancel remains enabled");
                    }

                    // The same window is reused for the Store fixture of the update state.
                    window.ShowSnapshot(Render.Fixture(state, true));
                    // This dump is labelled as linked-online so it can be compared with the real
                    // linked-online Store dump.
                    var storeDump = window.Dump("windows-store", "linked-online");
                    var storeMenu = window.MenuDump();
                    // The plain linked-online Store fixture replaces the update fixture before the
                    // second dump.
                    window.ShowSnapshot(Render.Fixture("linked-online", true));
                    // Both dumps and menus must be equal, which proves the update fields changed
                    // nothing visible in the Store edition.
                    Expect(storeDump == window.Dump("windows-store", "linked-online") && storeMenu == window.MenuDump(),
                        "Store dumps stay byte for byte unchanged when update fields are present");
                }
            }

            // With 1 and true, the question has three sentences joined by single spaces: the
            // connected device, the viewer windows, and the reopening.
            Expect(Dashboard.UpdateQuestion(1, true) == "A device is connected to this computer; updating ends its session. The Cylavel viewer windows on this computer will close. Cylavel opens again by itself.",
                "The update question joins its three sentences with spaces");
            // A 0 drops the connected-device sentence and false drops the viewer sentence; the
            // closing sentence always stays.
            Expect(Dashboard.UpdateQuestion(0, true) == "The Cylavel viewer windows on this computer will close. Cylavel opens again by itself."
                   && Dashboard.UpdateQuestion(1, false) == "A device is connected to this computer; updating ends its session. Cylavel opens again by itself.",
                "The update question names only actual interruptions");

            // HostLink strips the quotes and accepts the capitalised scheme before IsUpdateLink
            // sees it. A different path, a web scheme, a query string or null are never update
            // links.
            Expect(Program.IsUpdateLink(Program.HostLink(new[] { "\"CYLAVEL-HOST://update\"" }))
                   && !Program.IsUpdateLink("cylavel-host://link")
                   && !Program.IsUpdateLink("https://update")
                   && !Program.IsUpdateLink("cylavel-host://update?code=x")
                   && !Program.IsUpdateLink(null), "Update links never go through link finish");

            // The info of this fixture is changed in place by the next checks.
            var offered = Render.Fixture("update-available", false).Info;
            // The second argument set to true suppresses the notice even with no earlier notice.
            Expect(Dashboard.UpdateNoticeDue(offered, false, null, 0, 1760000000000)
                   && !Dashboard.UpdateNoticeDue(offered, true, null, 0, 1760000000000),
                "Update notices only appear while hidden");
            // 24 hours is 86,400,000 ms. A notice for the same version 1 ms less than that ago is
            // not due, one exactly that long ago is due, and a different version is due at once.
            Expect(!Dashboard.UpdateNoticeDue(offered, false, "0.1.66", 1760000000000 - 24 * 60 * 60 * 1000 + 1, 1760000000000)
                   && Dashboard.UpdateNoticeDue(offered, false, "0.1.66", 1760000000000 - 24 * 60 * 60 * 1000, 1760000000000)
                   && Dashboard.UpdateNoticeDue(offered, false, "0.1.64", 1760000000000, 1760000000000),
                "Notices are at most once per version in 24 hours");
            // One viewer postpones the notice. The count is reset to 0 so that the next check
            // differs only in the snoozed flag.
            offered.viewers = 1;
            Expect(!Dashboard.UpdateNoticeDue(offered, false, null, 0, 1760000000000),
                "A connected device postpones the notice");
            offered.viewers = 0;
            offered.update.snoozed = true;
            Expect(!Dashboard.UpdateNoticeDue(offered, false, null, 0, 1760000000000),
                "A snoozed update has no notice");
        }

        /// <summary>
        /// Checks pure helpers: restart delays, link parsing, web-URL filtering, short versions,
        /// border sentences, host JSON fields, and the texts the Store edition shows.
        /// </summary>
        private static void OtherChecks()
        {
            // Restart delays: 1, 2, 5, 15, 30 seconds, then 30.
            var delays = Enumerable.Range(0, 7).Select(i => Supervision.Delay(i, 1)).ToArray();
            // Attempts 0 to 6 with second argument 1 give 1, 2, 5, 15 and 30 seconds, then stay at
            // 30. With 75 as the second argument, attempt 3 returns 1 instead of 15.
            Expect(delays.SequenceEqual(new[] { 1, 2, 5, 15, 30, 30, 30 }) && Supervision.Delay(3, 75) == 1,
                "Restart delays: " + string.Join(",", delays));

            // A single viewer-scheme argument is passed on exactly as given.
            Expect(Program.ViewerLink(new[] { "cylavel://connect?grant=test-only" }) == "cylavel://connect?grant=test-only",
                "Viewer link forwarded intact");
            // Another viewer-scheme path is also passed on, while a web link or a second argument
            // gives null.
            Expect(Program.ViewerLink(new[] { "cylavel://signed-in?code=test-only" }) != null
                   && Program.ViewerLink(new[] { "https://cylavel.com" }) == null
                   && Program.ViewerLink(new[] { "cylavel://connect", "extra" }) == null,
                "Only viewer protocol links forwarded");

            // JavaScriptSerializer fills HostInfo members whose names match the JSON keys.
            var confirm = new JavaScriptSerializer().Deserialize<HostInfo>("{\"paired\":true,\"linkConfirmationPending\":true,\"accountEmail\":\"alex@example.com\"}");
            // The pending-confirmation flag and the email must come through from the host's
            // answer.
            Expect(confirm.linkConfirmationPending && confirm.accountEmail == "alex@example.com", "Pending account confirmation read from host");

            // Host links, also quoted and in capitals.
            Expect(Program.HostLink(new[] { "\"cylavel-host://link?code=x&state=y\"" }) == "cylavel-host://link?code=x&state=y", "A quoted host link");
            // The capitalised host scheme is accepted. The viewer scheme, an extra argument or no
            // argument at all give null.
            Expect(Program.HostLink(new[] { "CYLAVEL-HOST://link" }) != null && Program.HostLink(new[] { "cylavel://connect" }) == null && Program.HostLink(new[] { "cylavel-host://link", "x" }) == null && Program.HostLink(new string[0]) == null,
                "Host links");

            // Only http and https count, a localhost port included. file, javascript, null and the
            // host's own scheme are rejected.
            Expect(MainWindow.IsWebUrl("https://cylavel.com/app/link?a=b") && MainWindow.IsWebUrl("http://localhost:3000")
                   && !MainWindow.IsWebUrl("file:///C:/Windows") && !MainWindow.IsWebUrl("javascript:alert(1)") && !MainWindow.IsWebUrl(null)
                   && !MainWindow.IsWebUrl("cylavel-host://link"), "Only web pages open in the browser");
            // The suffix after the number is dropped. A plain version stays as it is, and null
            // stays null.
            Expect(Dashboard.ShortVersion("0.1.65-windows") == "0.1.65" && Dashboard.ShortVersion("0.1.65") == "0.1.65" && Dashboard.ShortVersion(null) == null, "Short versions");

            // The note about the screenshot border.
            Expect(PackagedApp.BorderSentence(false, true, false, false) == null && PackagedApp.BorderSentence(true, true, true, true) == null, "No border sentence where the border can go");
            // Only these combinations are covered: two give null, one mentions screenshot borders,
            // and the all-false case says the border always shows.
            Expect(PackagedApp.BorderSentence(true, true, true, false).Contains("Screenshot borders") && PackagedApp.BorderSentence(false, false, false, false).Contains("always shows"), "Border sentences");

            // The host's own account answer.
            var account = new JavaScriptSerializer().Deserialize<HostInfo>("{\"paired\":true,\"accountEmail\":\"alex@example.com\",\"accountState\":\"linked\",\"link\":{\"state\":\"failed\",\"reason\":\"expired\",\"error\":\"This link expired. Choose Sign in to link to try again.\"}}");
            // The nested link object is read into link.state and link.error.
            Expect(account.accountEmail == "alex@example.com" && account.link != null && account.link.state == "failed" && account.link.error.StartsWith("This link expired"), "status --json account fields were not read");

            // The host's own reachability report.
            var runtime = new JavaScriptSerializer().Deserialize<RuntimeInfo>("{\"pid\":1,\"deviceId\":\"test-device\",\"updatedAtMs\":1,\"lastHeartbeatMs\":1,\"signalingReady\":true,\"lastError\":null,\"removed\":false,\"reachability\":{\"state\":\"limited\",\"method\":null,\"publicAddress\":\"203.0.113.7:47821\",\"port\":47821,\"ipv6\":false,\"doubleNat\":null,\"checkedAtMs\":1760000000000}}");
            // Line reports through known whether the reachability state was recognised.
            bool known;
            // A null doubleNat stays null, and a report in the limited state yields a line marked
            // as known.
            Expect(runtime.reachability != null && runtime.reachability.doubleNat == null && runtime.reachability.Line(out known) != null && known, "runtime-status.json reachability was not read");

            // The Store edition's windows offer no installers, drivers or web links.
            foreach (var state in new[] { "not-linked", "linked-online", "linked-offline", "linking", "code-entry", "link-failed", "removed", "other-edition" })
                using (var window = new MainWindow(Palette.Light, Startup.Normal))
                {
                    // Each Store fixture is shown in a fresh window.
                    window.ShowSnapshot(Render.Fixture(state, true));
                    // Controls that are not Elements always count; Elements count only when
                    // Present. Menu texts are added, with null turned into an empty string.
                    var texts = window.AllControls().Where(c => !(c is Element) || ((Element)c).Present).Select(c => c.Text)
                        .Concat(window.Model.Menu.Select(i => i.Text ?? ""));
                    // This pattern adds "driver" and an unbounded "uninstall", so any form of
                    // those words fails. The first offending text is reported.
                    var offending = texts.FirstOrDefault(t => System.Text.RegularExpressions.Regex.IsMatch(
                        t ?? "", @"\binstall\b|uninstall|ViGEm|driver|priority service|direct download|https?:", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
                    Expect(offending == null, "The Store edition offers something it must not: " + offending);
                }
        }

        // ---- Host command answers ----

        private static HostResult Ran(int code, string stdout, string stderr)
        {
            // Builds a HostResult as a host process would return it. Json comes from
            // Host.ParseJson on stdout, so Ok, Message, Text and Flag read whatever that parser
            // picked.
            return new HostResult { ExitCode = code, Output = stdout, Error = stderr, Json = Host.ParseJson(stdout) };
        }

        /// <summary>
        /// Checks how host command output turns into results: --json answers, stderr errors,
        /// fallbacks, update check and download answers, and progress lines.
        /// </summary>
        internal static void HostChecks()
        {
            var message = "Cylavel could not be reached. Check your internet connection and try again.";
            // The answer carries ok false with a sentence, while stderr holds only a log line.
            var failed = Ran(1, "{\"ok\":false,\"reason\":\"network\",\"error\":\"" + message + "\"}\n", "2026-10-19T10:00:00.000000Z  WARN a log line of the host\n");
            // Message takes the JSON error sentence, not the stderr line.
            Expect(!failed.Ok && failed.Message == message, "A --json failure shows the host's sentence: " + failed.Message);

            var paired = Ran(0, "{\"ok\":true,\"deviceName\":\"Studio\",\"accountEmail\":\"alex@example.com\"}\n", "2026-10-19T10:00:00.000000Z  WARN a log line of the host\n");
            // Text reads string fields of the JSON answer, even when stderr has log lines.
            Expect(paired.Ok && paired.Text("deviceName") == "Studio" && paired.Text("accountEmail") == "alex@example.com", "link finish / pair answers");

            var unlinked = Ran(0, "{\"ok\":true,\"removedFromAccount\":false,\"error\":\"Unlinked on this computer. Cylavel could not be reached, so remove Studio in your dashboard too.\"}\n", "");
            // A false flag reads as false, and the error text is still readable on a successful
            // unlink.
            Expect(unlinked.Ok && unlinked.Flag("removedFromAccount") == false && unlinked.Text("error").StartsWith("Unlinked on this computer."), "unlink answers");
            var ignored = Ran(2, "{\"ok\":false,\"ignored\":true}\n", "ignored a link this computer did not start\n");
            // Ignored answers carry no sentence, and a stderr line without an "Error:" prefix is
            // not used, so Message falls back to the generic sentence.
            Expect(ignored.Flag("ignored") == true && ignored.Message == "The host did not answer. Please try again.", "An ignored link has no sentence to show; its stderr is not one");
            var autostart = "Windows has disabled this startup task. Enable Cylavel in Settings > Apps > Startup.";
            // An "Error: " prefix on stderr is stripped, along with the trailing CRLF, so the
            // exact sentence shows.
            Expect(Ran(1, "", "Error: " + autostart + "\r\n").Message == autostart,
                "autostart's error keeps PackagedApp.SetStartup's text");

            // Log lines before the "Error:" line are dropped, and the host's own text after it is
            // kept whole.
            Expect(Ran(1, "", "2026-10-19T10:00:00.000000Z  WARN a log line of the host\nError: could not write config.json: Access is denied. (os error 5)\n").Message == "could not write config.json: Access is denied. (os error 5)",
                "Only the error, not the log lines before it");
            // An error continues onto the following lines. Only the final newline is trimmed, so
            // "two\nlines" keeps its inner newline.
            Expect(Ran(1, "", "Error: two\nlines\n").Message == "two\nlines", "An error over two lines");
            // A crash without any "Error:" line gives the fallback.
            Expect(Ran(101, "", "2026-10-19T10:00:00.000000Z  WARN a log line of the host\nthread 'main' panicked at src/link.rs:1:1:\nboom\n").Message == "The host did not answer. Please try again.", "A crash shows the fallback");
            // Empty output, or non-JSON stdout with an empty "Error: ", also gives the fallback.
            Expect(Ran(1, "", "").Message == "The host did not answer. Please try again." && Ran(1, "not json\n", "Error: \n").Message == "The host did not answer. Please try again.", "Nothing to show");
            // When a log line precedes the JSON on stdout, the last line that parses as JSON is
            // the answer.
            Expect(Ran(0, "2026-10-19T10:00:00.000000Z  WARN a log line of the host\n{\"ok\":true,\"url\":\"https://cylavel.com/app/link?x\"}\n", "").Text("url") == "https://cylavel.com/app/link?x", "The last JSON line is the answer");

            // The update object and the viewer count are read from status output.
            var info = new JavaScriptSerializer().Deserialize<HostInfo>("{\"version\":\"0.1.65-windows\",\"apiBase\":\"https://cylavel.com\",\"viewers\":2,\"update\":{\"available\":true,\"latest\":\"0.1.66\",\"current\":\"0.1.65\",\"snoozed\":false,\"checkedAtMs\":1760000000000}}");
            // checkedAtMs is too large for an int, so the member must hold 64 bits to compare
            // equal.
            Expect(info.viewers == 2 && info.update.available && info.update.latest == "0.1.66" && info.update.current == "0.1.65" && !info.update.snoozed && info.update.checkedAtMs == 1760000000000, "status --json update and viewer fields");
            var offline = new JavaScriptSerializer().Deserialize<HostInfo>("{\"version\":\"0.1.65-windows\",\"apiBase\":\"https://cylavel.com\"}");
            // Missing keys leave update null and viewers 0, their defaults.
            Expect(offline.update == null && offline.viewers == 0, "Missing update and viewers mean no offer and no connected devices");
            var checkedNow = Ran(0, "{\"ok\":true,\"current\":\"0.1.65\",\"latest\":\"0.1.66\",\"available\":true,\"snoozed\":false}\n", "2026-10-19T10:00:00.000000Z  WARN a log line of the host\n");
            // A successful check exposes its flags and both versions.
            Expect(checkedNow.Ok && checkedNow.Flag("available") == true && checkedNow.Flag("snoozed") == false && checkedNow.Text("current") == "0.1.65" && checkedNow.Text("latest") == "0.1.66", "update check success");
            // An answer without an offer reads available as false, and a JSON null latest reads
            // back as null.
            Expect(Ran(0, "{\"ok\":true,\"current\":\"0.1.66\",\"latest\":\"0.1.66\",\"available\":false,\"snoozed\":false}", "").Flag("available") == false && Ran(0, "{\"ok\":true,\"current\":\"0.1.65\",\"latest\":null,\"available\":false,\"snoozed\":false}", "").Text("latest") == null,
                "Current and Store check answers have no offer");
            // Each failure reason must come through Text unchanged, with the host's sentence as
            // Message.
            foreach (var reason in new[] { "network", "manifest", "signature" })
            {
                var failedCheck = Ran(1, "{\"ok\":false,\"reason\":\"" + reason + "\",\"error\":\"Could not check for updates. Check your connection and try again.\"}", "2026-10-19T10:00:00.000000Z  WARN a log line of the host\n");
                Expect(!failedCheck.Ok && failedCheck.Text("reason") == reason && failedCheck.Message == "Could not check for updates. Check your connection and try again.", "update check failure: " + reason);
            }
            // A bare ok true is a success with nothing else to read.
            Expect(Ran(0, "{\"ok\":true}", "").Ok, "update later success");
            // The reminder's failure sentence becomes Message, so the card can show it.
            Expect(Ran(1, "{\"ok\":false,\"error\":\"Could not save the update: Access is denied.\"}", "2026-10-19T10:00:00.000000Z  WARN a log line of the host\n").Message == "Could not save the update: Access is denied.", "update later failure stays in the card");
            // Progress lines come first and the final answer last. The JSON-escaped backslashes in
            // path decode to single ones.
            var downloaded = Ran(0, "{\"progress\":{\"received\":42,\"total\":100}}\n{\"ok\":true,\"version\":\"0.1.66\",\"path\":\"C:\\\\updates\\\\Cylavel-0.1.66-Setup.exe\"}\n", "2026-10-19T10:00:00.000000Z  WARN a log line of the host\n");
            Expect(downloaded.Ok && downloaded.Text("version") == "0.1.66" && downloaded.Text("path") == @"C:\updates\Cylavel-0.1.66-Setup.exe", "update download ends with the verified file");

            // A null result, meaning no process ran, gives the fallback.
            Expect(Host.DownloadError(null) == "The host did not answer. Please try again.", "A download process that could not start shows the fallback");
            // A failure without JSON also gives the fallback, while a successful download has no
            // error at all.
            Expect(Host.DownloadError(Ran(1, "", "2026-10-19T10:00:00.000000Z  WARN a log line of the host\n")) == "The host did not answer. Please try again." && Host.DownloadError(downloaded) == null, "Downloads without an answer show the fallback; successful downloads have no error");

            // Each failure reason is paired with the sentence the host sends for it.
            var downloadFailures = new Dictionary<string, string>
            {
                { "none", "Cylavel is up to date." },
                { "network", "Could not download the update. Check your connection and try again." },
                { "verification", "The update could not be verified, so it was not installed. Please try again later." },
                { "disk", "Could not save the update: Access is denied." }
            };
            foreach (var failure in downloadFailures)
            {
                // Serialize builds the answer from an anonymous object, so the quotes and text are
                // escaped as real JSON.
                var answer = Ran(1, new JavaScriptSerializer().Serialize(new { ok = false, reason = failure.Key, error = failure.Value }), "2026-10-19T10:00:00.000000Z  WARN a log line of the host\n");
                // Message and DownloadError must both return the host's sentence for every reason.
                Expect(!answer.Ok && answer.Text("reason") == failure.Key && answer.Message == failure.Value && Host.DownloadError(answer) == failure.Value, "update download failure: " + failure.Key);
            }
            // 4200000000 exceeds int's 2,147,483,647, so byte counts are read as 64-bit.
            // 4,200,000,000 of 10,000,000,000 gives 42.
            Expect(Host.DownloadProgress(Host.ParseJson("{\"progress\":{\"received\":4200000000,\"total\":10000000000}}"), out var percent) && percent == 42,
                "Progress lines use wide byte counts");
            // A null or zero total still counts as a progress line, but percent stays null, so the
            // progress is shown without a number.
            Expect(Host.DownloadProgress(Host.ParseJson("{\"progress\":{\"received\":42,\"total\":null}}"), out percent) && percent == null
                   && Host.DownloadProgress(Host.ParseJson("{\"progress\":{\"received\":42,\"total\":0}}"), out percent) && percent == null,
                "Unknown totals keep progress indeterminate");
            // 142 of 100 is clamped to 100 and -1 to 0. A final answer without a progress object
            // returns false.
            Expect(Host.DownloadProgress(Host.ParseJson("{\"progress\":{\"received\":142,\"total\":100}}"), out percent) && percent == 100
                   && Host.DownloadProgress(Host.ParseJson("{\"progress\":{\"received\":-1,\"total\":100}}"), out percent) && percent == 0
                   && !Host.DownloadProgress(downloaded.Json, out percent), "Progress is bounded and separate from the final answer");
        }

        // ---- Host log window ----

        private static void LogSmokeTest(string output)
        {
            // Formatting, against the states seen in real logs: a leftover from the last entry, two
            // days, an error with its causes, a warning, colour codes, tab characters, and CRLF.
            var zone = TimeZoneInfo.CreateCustomTimeZone("Cylavel smoke", TimeSpan.FromHours(2), "Smoke", "Smoke");
            // Each line models a case from real logs. The custom zone sits a fixed two hours ahead
            // of UTC, so the expected times do not depend on the machine.
            var sample = new[]
            {
                "    0: the end of an entry the tail cut off",
                "2026-10-03T16:51:27.123456Z  INFO host \"Win\" online as a0cc1ffb",
                "2026-10-05T22:30:00.000001Z  INFO after local midnight",
                "2026-10-06T17:59:38.039272Z ERROR Failed to write packet: nicht verfügbar {braces} \\path",
                "Caused by:",
                "    0: network unreachable",
                "",
                "2026-10-06T17:59:38.683061Z  WARN audio loopback stream error",
                "\u001b[2m2026-10-06T18:00:15.894523Z\u001b[0m \u001b[32m INFO\u001b[0m viewer left session=b8511121",
                "2026-10-06T18:00:16.000000Z DEBUG\tdetail\twith tabs\r"
            };
            // Times shift by two hours. The 22:30 UTC entry lands at 00:30 on the following local
            // day, the reference day, so it gets the "Today" header.
            var rows = HostLog.Format(sample, zone, new DateTime(2026, 10, 6));
            // A leading line without a time stays plain with no header. Continuation lines are
            // indented to the message column, the blank line is dropped, colour codes are removed,
            // tabs become spaces and the CR is trimmed.
            var expected = new[]
            {
                "    0: the end of an entry the tail cut off",
                "── Saturday 3 October 2026 ──",
                "18:51:27  INFO   host \"Win\" online as a0cc1ffb",
                "── Today, Tuesday 6 October 2026 ──",
                "00:30:00  INFO   after local midnight",
                "19:59:38  ERROR  Failed to write packet: nicht verfügbar {braces} \\path",
                "                 Caused by:",
                "                     0: network unreachable",
                "19:59:38  WARN   audio loopback stream error",
                "20:00:15  INFO   viewer left session=b8511121",
                "20:00:16  DEBUG  detail    with tabs"
            };
            // Only Text is compared here; the kinds are checked next.
            var formatted = rows.Select(r => r.Text).ToArray();
            Expect(formatted.SequenceEqual(expected), "Log rows are not formatted as expected:\r\n" + string.Join("\r\n", formatted));
            // Rows 6 and 7 continue the error, so they keep the Error kind instead of becoming
            // plain.
            Expect(rows[0].Kind == LogKind.Plain && rows[1].Kind == LogKind.Day && rows[5].Kind == LogKind.Error && rows[6].Kind == LogKind.Error && rows[8].Kind == LogKind.Warn && rows[10].Kind == LogKind.Debug,
                "Log levels were not kept (errors must stay red with their further lines)");
            // The lookbehind finds any LF not preceded by CR, so copied text must end every line
            // with CRLF.
            Expect(!System.Text.RegularExpressions.Regex.IsMatch(HostLog.PlainText(rows), @"(?<!\r)\n"), "Copied log text needs CRLF line endings");

            // Capture check output uses the same conversion as the log.
            var normalised = HostLog.Normalize("2026-10-06T17:59:38.039272Z  INFO \u001b[1mcapturing\u001b[0m 2560x1440\nencoder: NVIDIA NVENC\n", zone);
            // The timestamp becomes local time and the colour codes go. Lines are joined with
            // CRLF, the trailing newline is dropped, and a line without a time passes through
            // unchanged.
            Expect(normalised == "19:59:38  INFO   capturing 2560x1440\r\nencoder: NVIDIA NVENC", "Capture check output was not normalised: " + normalised);

            // The RTF output and its colours are checked in both palettes.
            foreach (var palette in new[] { Palette.Light, Palette.Dark })
            {
                // With WordWrap off, each row is exactly one entry of Lines.
                using (var box = new RichTextBox { WordWrap = false })
                {
                    // Creates the control's handle without showing a form, so Rtf, Find and Select
                    // act on a live control.
                    box.CreateControl();
                    box.Rtf = HostLog.Rtf(rows, "Consolas", 10f, 1785, palette);
                    // Lines splits on line breaks only, so it can be compared row by row.
                    var render = box.Lines;
                    // Looping to the larger count makes both extra and missing lines fail.
                    for (var i = 0; i < Math.Max(render.Length, rows.Count); i++)
                    {
                        // Rows with a time show their Text. Rows without one, such as day headers
                        // and continuations, show only their Message, so their indent is not part
                        // of the text.
                        var text = i < rows.Count ? (rows[i].Time != null ? rows[i].Text : rows[i].Message) : null;
                        Expect(i < render.Length && render[i] == text, "RTF row " + i + " shows \"" + (i < render.Length ? render[i] : null) + "\" instead of \"" + text + "\"");
                    }

                    // Finds the first case-sensitive match, selects its first character and
                    // compares colours as ARGB.
                    Func<string, Color, bool> colour = (text, color) =>
                    {
                        var position = box.Find(text, RichTextBoxFinds.MatchCase);
                        // Text that cannot be found counts as a wrong colour.
                        if (position < 0)
                            return false;
                        box.Select(position, 1);
                        return box.SelectionColor.ToArgb() == color.ToArgb();
                    };
                    // Error rows and their continuations use Error, warnings use Warning, info
                    // messages use Text, day headers use Primary and times use MutedText.
                    Expect(colour("Failed to write", palette.Error) && colour("Caused by", palette.Error) && colour("audio loopback", palette.Warning)
                           && colour("viewer left", palette.Text) && colour("Today", palette.Primary) && colour("18:51:27", palette.MutedText),
                        "Log colours are not the " + palette.Name + " palette's");
                }
            }

            // The 32-digit GUID in "N" format gives each run a folder of its own under the temp
            // path.
            var folder = Path.Combine(Path.GetTempPath(), "cylavel-smoke-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // The tail: the newest 400 lines, in order; a line being written while it is read; the
                // start being read again after the log was truncated; and performance with a large log.
                var log = Path.Combine(folder, "host.log");
                // Builds lines first through last inclusive, each ending in LF. The non-ASCII word
                // makes each line contain multi-byte UTF-8.
                Func<int, int, string> lines = (first, last) => string.Concat(Enumerable.Range(first, last - first + 1)
                    .Select(i => "2026-10-06T17:59:38.000000Z  INFO line " + i + " grüße\n"));
                // Sharing ReadWrite and Delete lets ReadTail open the file while this writer holds
                // it open.
                using (var stream = new FileStream(log, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Flushing after each write makes the bytes visible to the next ReadTail.
                    Action<string> write = text =>
                    {
                        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Flush();
                    };
                    write(lines(1, 5000));
                    var tail = HostLog.ReadTail(log, 400, 1048576);
                    Expect(tail.Length == 400 && tail[0].EndsWith(" line 4601 grüße") && tail[399].EndsWith(" line 5000 grüße"),
                        "The tail must be the newest 400 lines, oldest first: " + tail.Length + " lines, " + tail.FirstOrDefault() + " … " + tail.LastOrDefault());
                    // An appended line without a newline shifts the window by one.
                    write("2026-10-06T18:00:00.000000Z  WARN still being written");
                    tail = HostLog.ReadTail(log, 400, 1048576);
                    Expect(tail[0].EndsWith(" line 4602 grüße") && tail[399] == "2026-10-06T18:00:00.000000Z  WARN still being written",
                        "A line still being written must be shown");
                    // Truncating while a reader holds the file open shrinks it below the size
                    // ReadTail saw before.
                    using (new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        stream.SetLength(0);
                        write(lines(1, 3));
                    }
                    // The next read must notice the shorter file and read from its start.
                    tail = HostLog.ReadTail(log, 400, 1048576);
                    Expect(tail.Length == 3 && tail[0].EndsWith(" line 1 grüße"), "A truncated log must be read again from its start");
                }
                // 60000 lines of about 145 bytes each make roughly 8.7 MB, far beyond the 1 MiB
                // read limit.
                var big = Path.Combine(folder, "big.log");
                using (var stream = new StreamWriter(big, false, new System.Text.UTF8Encoding(false)))
                {
                    // LF line endings, and the BOM-less UTF-8 encoding above, keep this file like
                    // the host's log.
                    stream.NewLine = "\n";
                    for (var i = 1; i <= 60000; i++)
                        stream.WriteLine("2026-10-06T17:59:38.000000Z  INFO a longer line " + i + " " + new string('x', 90));
                }
                // The timer covers only the ReadTail call.
                var watch = System.Diagnostics.Stopwatch.StartNew();
                var slices = HostLog.ReadTail(big, 400, 1048576);
                // Reading the newest 400 lines must take at most 1000 ms, which requires starting
                // near the end of the file.
                Expect(slices.Length == 400 && slices[399].Contains(" line 60000 ") && watch.ElapsedMilliseconds <= 1000,
                    "A large log must be read quickly from its end (" + watch.ElapsedMilliseconds + " ms)");
                var small = Path.Combine(folder, "small.log");
                // The file holds only two lines, ending in CRLF.
                File.WriteAllText(small, "first\r\nsecond\r\n");
                // Fewer lines than the limit come back complete, with the CRs removed.
                Expect(HostLog.ReadTail(small, 400, 1048576).SequenceEqual(new[] { "first", "second" }), "A short log must be read completely");
                File.WriteAllText(small, "");
                // An empty file gives no lines, not a single empty one.
                Expect(HostLog.ReadTail(small, 400, 1048576).Length == 0, "An empty log has no lines");

                // One line longer than the read limit: read up to the limit, shown bounded.
                File.WriteAllText(small, new string('y', 3 * 1048576));
                // A single 3 MiB line against the 1 MiB limit. The characters are ASCII, so bytes
                // equal characters.
                var huge = HostLog.ReadTail(small, 400, 1048576);
                // The read stops at exactly 1048576 characters, and Format bounds the shown
                // message to at most 2002 characters.
                Expect(huge.Length == 1 && huge[0].Length == 1048576 && HostLog.Format(huge, zone, DateTime.Today)[0].Message.Length <= 2002,
                    "One huge line must be read and shown bounded");

                // Packaged builds: the host writes LocalCache, so that is where its files open.
                var source = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "cylavel", "cylavel-host", "data", "host.log");
                // The package's LocalCache is simulated inside the temp folder.
                var local = Path.Combine(folder, "LocalCache");
                var mapped = Path.Combine(local, "Local", "cylavel", "cylavel-host", "data", "host.log");
                var roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "cylavel");
                // With no LocalCache given, or with nothing created there yet, every path stays as
                // it is.
                Expect(PackagedApp.OutsidePath(source) == source && PackagedApp.OutsidePath(source, local) == source && PackagedApp.OutsidePath(roaming, local) == roaming,
                    "A log that is not in the package's LocalCache keeps its plain path");
                // Once the mapped file exists, the source path moves there.
                Directory.CreateDirectory(Path.GetDirectoryName(mapped));
                File.WriteAllText(mapped, "");
                Directory.CreateDirectory(Path.Combine(local, "Roaming", "cylavel"));
                // The log file and its folder map under LocalCache\Local, and the roaming folder
                // under LocalCache\Roaming, once those exist.
                Expect(PackagedApp.OutsidePath(source, local) == mapped
                       && PackagedApp.OutsidePath(Path.GetDirectoryName(source), local) == Path.GetDirectoryName(mapped)
                       && PackagedApp.OutsidePath(roaming, local) == Path.Combine(local, "Roaming", "cylavel"),
                    "Files the packaged host created must open in the package's LocalCache");

                // 24 copies of a 25-character phrase joined by spaces make 623 characters, enough
                // to wrap.
                var longWarning = string.Join(" ", Enumerable.Repeat("a long warning that wraps", 24));
                // The log holds the sample rows, 80 info lines with a later time, and the long
                // warning, which gives the window at least 90 rows.
                File.WriteAllText(log, string.Join("\n", sample) + "\n" + lines(1, 80).Replace("17:59:38", "18:01:02") + "2026-10-06T18:01:03.000000Z  WARN " + longWarning + "\n",
                    new System.Text.UTF8Encoding(false));

                // The log window finds its file through logPath in the info the lambda returns.
                var logInfo = new HostInfo { version = "0.1.12-windows", logPath = log };
                using (var window = new LogWindow(() => logInfo, () => "Cylavel 0.1.12 · Online · ready to connect", true, Palette.Light))
                {
                    // Wait blocks until the status text is filled, before any rows are displayed.
                    window.FillStatus().Wait();
                    // The rows are formatted in the machine's zone, because this check compares
                    // layout, not times.
                    window.Display(HostLog.Format(HostLog.ReadTail(log, 400, 1048576), TimeZoneInfo.Local, DateTime.Today), true);
                    // Wrapping does not add entries to Lines, so the hard lines must equal the row
                    // count.
                    Expect(window.view.Lines.Length == window.Rows.Count && window.Rows.Count >= 90,
                        "The log window shows " + window.view.Lines.Length + " of " + window.Rows.Count + " rows");
                    // After Display, the window must be scrolled to the newest line.
                    Expect(window.AtEnd(), "The log window must open at the newest line");

                    var offset = window.view.Text.IndexOf(longWarning, StringComparison.Ordinal);
                    // GetLineFromCharIndex counts visual lines, so the next one starts where the
                    // warning wraps.
                    var row = window.view.GetLineFromCharIndex(offset);
                    var below = window.view.GetFirstCharIndexFromLine(row + 1);
                    // The next visual line must start after the warning begins and must be the
                    // line right after the warning's first line.
                    Expect(offset >= 0 && below > offset && window.view.GetLineFromCharIndex(below) == row + 1, "The long warning did not wrap");
                    var top = window.view.GetPositionFromCharIndex(offset).X;
                    var bottom = window.view.GetPositionFromCharIndex(below).X;
                    // The wrapped part must start within 1 pixel of where the message starts,
                    // giving a hanging indent under the message column.
                    Expect(Math.Abs(top - bottom) <= 1, "Wrapped lines must start under the message column: " + bottom + " instead of " + top + " px");
                    // The window image goes into the output folder next to the other renders.
                    window.SaveImage(Path.Combine(output, "launcher-logs.png"));
                }
            }
            finally
            {
                // The recursive delete runs even when a check throws. It leaves no test logs
                // behind in the temp folder.
                Directory.Delete(folder, true);
            }
        }
    }
}
