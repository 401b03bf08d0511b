/*
 * Two tests that change machine state: the first deletes the service registry keys and Program
 * Files hosts list, then installs through Setup.Elevated and checks the Setup card's installed
 * checks after each step. The second points CYLAVEL_FIREWALL_DATA at a fresh temp folder, seeds a
 * blocking rule and checks that Firewall.Configure and Firewall.Remove toggle Firewall.Ready.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace Cylavel.Tests
{
    // The setup helpers beside the build, run as the Setup card runs them.
    public class SetupTests
    {
        /// <summary>
        /// Writing and deleting this file under Program Files needs write access there.
        /// </summary>
        private static readonly string Hosts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Cylavel", "hosts.txt");

        /// <summary>
        /// Passing false to DeleteSubKeyTree makes an absent key a no-op, so Remove runs both
        /// before and after a test.
        /// </summary>
        private static void Remove()
        {
            foreach (var service in new[] { "CylavelPriority", "ViGEmBus" })
                Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\" + service, false);
            if (File.Exists(Hosts)) File.Delete(Hosts);
        }

        [Fact]
        public async Task HelpersInstallWhatTheSetupCardChecks()
        {
            Remove();
            try
            {
                Assert.False(Setup.PriorityInstalled() || Setup.ControllerInstalled());
                Assert.True(Setup.ControllerSetupAvailable());
                Assert.True(await Setup.Elevated(Setup.PriorityTool, "install", 0));
                Assert.True(Setup.PriorityInstalled());
                File.WriteAllText(Hosts, Host.Binary + ".old\n");
                // A hosts list naming only another binary fails the check even with the service
                // key present.
                Assert.False(Setup.PriorityInstalled());
                // Without the silent switches the controller setup must report failure.
                Assert.False(await Setup.Elevated(Setup.ControllerSetup, "/norestart", 0, 3010, 1641));
                Assert.True(await Setup.Elevated(Setup.ControllerSetup, "/exenoui /qn /norestart", 0, 3010, 1641));
                Assert.True(Setup.ControllerInstalled());
            }
            finally { Remove(); }
        }

        // Through the firewall stand-in, as the elevated --configure-firewall and the Setup card use it.
        [Fact]
        public void FirewallRuleReplacesTheHostsBlockUntilRemoved()
        {
            string data = Path.Combine(Path.GetTempPath(), "cylavel-firewall-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("CYLAVEL_FIREWALL_DATA", data);
            try
            {
                // In the Windows firewall API, protocol 17 is UDP, direction 1 inbound, action 0
                // block, profiles 7 all three profiles.
                new HNetCfg.FwPolicy2().Rules.Add(new HNetCfg.FWRule { Name = "Block", ApplicationName = Host.Binary, Protocol = 17, Direction = 1, Action = 0, Profiles = 7, Enabled = true });
                Assert.False(Firewall.Ready());
                Assert.True(Firewall.Configure());
                string diagnostics = Firewall.Diagnostics();
                // Configure leaves the blocking rule in place but disabled.
                Assert.Contains("App rule: Block; enabled=False;", diagnostics);
                Assert.Contains("App rule: Cylavel host UDP; enabled=True; direction=1; action=1; protocol=17; profiles=7", diagnostics);
                Firewall.Remove();
                Assert.False(Firewall.Ready());
            }
            finally
            {
                // Clearing the variable keeps later tests off this temp folder.
                Environment.SetEnvironmentVariable("CYLAVEL_FIREWALL_DATA", null);
                if (Directory.Exists(data)) Directory.Delete(data, true);
            }
        }
    }
}
