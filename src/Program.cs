using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Cylavel
{
    internal static class Program
    {
        [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
        private static extern bool AllowSetForegroundWindow(int processId);

        // Per user and per package; the Local\ prefix keeps the kernel object out of the
        // global namespace.
        private static string InstanceName()
        {
#if MONO
            string user = Environment.UserName; // Mono does not implement WindowsIdentity.User
#else
            string user = WindowsIdentity.GetCurrent().User.Value; // the SID of the current user
#endif
            return @"Local\Cylavel.Dashboard." + user + "." + PackagedApp.Family;
        }

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (args.Length == 2 && args[0] == "--render-ui")
            {
                return Render.Run(args[1]);
            }

            try
            {
                if (args.Contains("--integration-status"))
                {
                    Console.WriteLine(new JavaScriptSerializer().Serialize(
                        new { packaged = PackagedApp.Active, familyName = PackagedApp.Family, startup = PackagedApp.Active && PackagedApp.StartupEnabled(), borderlessSupported = PackagedApp.BorderlessSupported, borderlessAllowed = PackagedApp.BorderlessAllowed, legacyInstallation = PackagedApp.HasLegacyInstallation }));
                    return 0;
                }

                // A packaged app is uninstalled through Windows Settings, not from here.
                if (args.Contains("--prepare-uninstall"))
                {
                    if (PackagedApp.Active)
                        throw new Exception("Uninstall packaged apps through Windows Settings.");
                    QuitDashboards();
                    Host.Stop();
                    Host.Run("autostart disable", 25000).GetAwaiter().GetResult();
                    return 0;
                }

                if (args.Contains("--finish-legacy-migration"))
                {
                    return 0;
                }

                if (args.Length == 2 && args[0] == "--packaged-startup")
                {
                    if (args[1] == "enable") PackagedApp.SetStartup(true);
                    else if (args[1] == "disable") PackagedApp.SetStartup(false);
                    else if (args[1] != "status") throw new Exception("Unknown startup operation.");
                    Console.WriteLine(PackagedApp.StartupEnabled() ? "enabled" : "disabled");
                    return 0;
                }

                if (args.Contains("--configure-firewall"))
                    return Firewall.Configure() ? 0 : 2;

                if (args.Contains("--remove-firewall"))
                {
                    Firewall.Remove();
                    return 0;
                }

                if (args.Length == 2 && args[0] == "--smoke-test")
                {
                    Checks.SmokeTest(args[1]);
                    return 0;
                }

                var viewer = ViewerLink(args);
                if (viewer != null)
                {
                    ForwardViewerLink(viewer);
                    return 0;
                }

                var link = HostLink(args);
                bool update = IsUpdateLink(link);
                // A pairing link is finished before the dashboard opens, so its outcome can be
                // shown there; an update link is handled by the dashboard itself.
                string forwardError = (link == null || update) ? null : ForwardLink(link);
                return RunDashboard(
                    update ? Startup.Update
                        : link != null ? Startup.Link
                        : args.Contains("--after-update") ? Startup.AfterUpdate
                        : args.Contains("--background") ? Startup.SignIn : Startup.Normal,
                    forwardError);
            }
            catch (Exception error)
            {
                if (args.Contains("--packaged-startup") || args.Contains("--integration-status") || args.Contains("--prepare-uninstall") || args.Contains("--configure-firewall"))
                {
                    Console.Error.WriteLine(error.Message);
                    return 1;
                }
                if (args.Contains("--smoke-test"))
                {
                    File.WriteAllText(args[1] + ".error.txt", error.ToString());
                    return 1;
                }

                // Dying silently is indistinguishable from a double-click that did nothing.
                try
                {
                    ThemedDialog.Tell("Cylavel could not start", error.Message);
                }
                catch (Exception)
                {
                }
                return 1;
            }
        }

        // A single argument in the host's link scheme, with surrounding quotes removed.
        internal static string HostLink(string[] args)
        {
            if (args == null || args.Length != 1 || args[0] == null)
                return null;
            var value = args[0].Trim().Trim('"').Trim();
            return value.StartsWith("cylavel-host:", StringComparison.OrdinalIgnoreCase) ? value : null;
        }

        // Only the bare update link counts; a path, query, fragment, user or port rules it out.
        internal static bool IsUpdateLink(string value)
        {
            Uri uri;
            return value != null && Uri.TryCreate(value, UriKind.Absolute, out uri)
                && uri.Scheme == "cylavel-host" && uri.Host == "update"
                && (uri.AbsolutePath == "" || uri.AbsolutePath == "/")
                && uri.Query == "" && uri.Fragment == "" && uri.UserInfo == "" && uri.IsDefaultPort;
        }

        internal static string ViewerLink(string[] args)
        {
            if (args == null || args.Length != 1 || args[0] == null) return null;
            var value = args[0].Trim().Trim('"').Trim();
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "cylavel" && (uri.Host == "connect" || uri.Host == "signed-in") ? value : null;
        }

        private static void ForwardViewerLink(string link)
        {
            var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cylavel-client.exe"), "--link-stdin")
            { UseShellExecute = false, RedirectStandardInput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            using (var process = Process.Start(info))
            {
                var bytes = new UTF8Encoding(false).GetBytes(link + "\n");
                process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                process.StandardInput.Close();
            }
        }

        // Hands the link to the host and tells a running dashboard how it went. Returns the
        // message to show, or null when the host answered.
        private static string ForwardLink(string link)
        {
            if (PackagedApp.HasLegacyInstallation)
                return null;

            string name = InstanceName();
            Signal(name + ".Linking");
            try
            {
                var result = Host.Exec("link finish --json", link, 25000).GetAwaiter().GetResult();
                if (result.Json != null)
                    return null;
            }
            catch (TimeoutException)
            {
                Signal(name + ".LinkTimeout");
                return Dashboard.TimedOut;
            }
            catch (Exception)
            {
            }
            Signal(name + ".LinkUnanswered");
            return HostResult.NoAnswer;
        }

        // Sets a named event if some instance has created it; otherwise does nothing.
        private static void Signal(string name)
        {
            try
            {
                using (var gone = EventWaitHandle.OpenExisting(name))
                    gone.Set();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        // The window is built after the single-instance handoff, and only into the ApplicationContext here.
        private static int RunDashboard(Startup startup, string accountError)
        {
            // One dashboard per user and package.
            string name = InstanceName();
            bool first;
            using (var single = new Mutex(true, name, out first))
            {
                // A second copy wakes the running one, which has the tray icon, and exits.
                using (var show = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Show"))
                {
                    if (!first)
                    {
                        if (startup == Startup.SignIn)
                        {
                            // Make sure the host is up; the running dashboard shows the outcome.
                            try
                            {
                                using (Host.Start(false))
                                {
                                }
                            }
                            catch (Exception)
                            {
                            }
                            return 0;
                        }

                        AllowSetForegroundWindow(-1);
                        if (startup == Startup.Update) Signal(name + ".Update");
                        else if (startup == Startup.AfterUpdate) Signal(name + ".AfterUpdate");
                        else show.Set();
                        return 0;
                    }

                    using (var quit = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Quit"))
                    using (var linking = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Linking"))
                    using (var cancelTimeout = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".LinkTimeout"))
                    using (var cancelUnanswered = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".LinkUnanswered"))
                    using (var checkUpdate = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Update"))
                    using (var afterUpdate = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".AfterUpdate"))
                    using (var form = new MainWindow(startup, accountError))
                    {
                        var context = new ApplicationContext(); // no main form: the window ends the loop itself
                        form.Listen(show, quit, linking, cancelTimeout, cancelUnanswered, checkUpdate, afterUpdate);
                        form.Begin(context.ExitThread);
                        Application.Run(context);
                    }
                    Theme.StopFollowing();
                }
            }
            return 0;
        }

        // Quits every other running copy of this executable before the uninstall goes on.
        private static void QuitDashboards()
        {
            int self = Process.GetCurrentProcess().Id; // never this one - it is finishing the uninstall
            var others = new List<Process>();
            foreach (var candidate in Process.GetProcessesByName("Cylavel"))
            {
                bool sameProgram = false;
                try
                {
                    sameProgram = candidate.Id != self
                        && string.Equals(candidate.MainModule.FileName, Application.ExecutablePath,
                            StringComparison.OrdinalIgnoreCase);
                }
                catch (InvalidOperationException)
                {
                    // The process exited between the enumeration and the query; there is
                    // nothing to quit and the name cannot be matched.
                }
                catch (Win32Exception)
                {
                    // Not readable from this process, so it cannot be known to be a copy
                    // of this program.
                }
                if (sameProgram) others.Add(candidate);
                else candidate.Dispose();
            }
            if (others.Count == 0) return;

            // Only the dashboard of this user and package listens on this event.
            try
            {
                using (var quit = EventWaitHandle.OpenExisting(InstanceName() + ".Quit"))
                    quit.Set();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // No event means no instance that can act on the signal.
            }
            catch (UnauthorizedAccessException)
            {
            }

            // Give each copy five seconds to quit, then force it.
            foreach (var instance in others)
            {
                using (instance)
                {
                    try
                    {
                        if (!instance.WaitForExit(5000)) instance.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    catch (Win32Exception)
                    {
                    }
                }
            }
        }
    }
}
