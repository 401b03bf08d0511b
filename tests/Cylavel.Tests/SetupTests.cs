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
        private static readonly string Hosts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Cylavel", "hosts.txt");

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
                Assert.False(Setup.PriorityInstalled());
                Assert.False(await Setup.Elevated(Setup.ControllerSetup, "/norestart", 0, 3010, 1641));
                Assert.True(await Setup.Elevated(Setup.ControllerSetup, "/exenoui /qn /norestart", 0, 3010, 1641));
                Assert.True(Setup.ControllerInstalled());
            }
            finally { Remove(); }
        }
    }
}
