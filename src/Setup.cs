/*
 * Checks whether two Windows services are registered and launches helper programs with
 * administrator rights. Service presence is read from the machine registry, and the priority check
 * also needs a matching line in a text list under Program Files. Elevated starts a process through
 * the shell with the runas verb, waits for it to exit, and turns its exit code into success or
 * failure. The registry and file checks return false on any exception instead of throwing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Cylavel
{
    static class Setup
    {
        internal static readonly string PriorityTool = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "cylavel-priority.exe");
        internal static readonly string ControllerSetup = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "ViGEmBus-Setup.exe");

        static bool ServiceExists(string name)
        {
            try
            {
                // A missing key gives null, so the result is whether the service has a registry
                // entry, and access errors count as absent.
                using (var key = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\" + name))
                    return key != null;
            }
            catch (Exception) { return false; }
        }

        // Name alone is not proof; the trust list must also name this exact file.
        internal static bool PriorityInstalled()
        {
            if (!ServiceExists("CylavelPriority")) return false;
            try
            {
                var listed = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                var hosts = Path.Combine(listed, "Cylavel", "hosts.txt");
                // Each line is trimmed and compared ignoring case, so a line like " C:\App.exe "
                // matches c:\app.exe.
                return File.ReadAllLines(hosts).Any(line => string.Equals(
                    line.Trim(), Host.Binary, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception) { return false; }
        }

        internal static bool ControllerInstalled()
        {
            return ServiceExists("ViGEmBus");
        }

        internal static bool ControllerSetupAvailable()
        {
            return File.Exists(ControllerSetup);
        }

        // Runs a helper with administrator rights. Elevation makes Windows wait
        // for the approval prompt, an action the user chooses.
        internal static async Task<bool> Elevated(string file, string arguments, params int[] success)
        {
            Process process;
            try
            {
                var start = new ProcessStartInfo(file, arguments);
                // The runas verb is honoured only through shell execution.
                start.UseShellExecute = true;
                start.Verb = "runas";
                start.WindowStyle = ProcessWindowStyle.Hidden;
                process = Process.Start(start);

                try
                {
                    if (process == null) return false;
                    // WaitForExit blocks, so it runs on a pool thread to leave the caller free.
                    await Task.Run(process.WaitForExit);
                    // With an empty success list, every run reports false.
                    return success.Contains(process.ExitCode);
                }
                finally
                {
                    if (process != null) process.Dispose();
                }
            }
            catch (Win32Exception) { return false; }
        }
    }
}
