using System;
using System.IO;
using Xunit;

namespace Cylavel.Tests
{
    public class PackagedAppTests
    {
        [Fact]
        public async System.Threading.Tasks.Task AnUnpackagedProcessHasNoPackageFeatures()
        {
            Assert.False(PackagedApp.Active);
            Assert.Equal("", PackagedApp.Family);
            Assert.False(PackagedApp.BorderlessSupported || PackagedApp.BorderlessAllowed || PackagedApp.HasLegacyInstallation);
            Assert.False(await PackagedApp.RequestBorderless());
            Assert.Equal("This operation requires a packaged installation.", Assert.Throws<InvalidOperationException>(() => PackagedApp.StartupEnabled()).Message);
            Assert.Throws<InvalidOperationException>(() => PackagedApp.SetStartup(false));
        }

        [Fact]
        public void OutsidePathMapsAppDataToAnExistingLocalCacheCopy()
        {
            string cache = Path.Combine(Path.GetTempPath(), "cylavel-cache-" + Guid.NewGuid().ToString("N"));
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string log = Path.Combine(local, "cylavel", "cylavel-host", "data", "host.log");
            string mapped = Path.Combine(cache, "Local", "cylavel", "cylavel-host", "data", "host.log");
            try
            {
                Assert.Equal(log, PackagedApp.OutsidePath(log));
                Assert.Equal(log, PackagedApp.OutsidePath(log, cache));
                Directory.CreateDirectory(Path.GetDirectoryName(mapped));
                File.WriteAllText(mapped, "");
                Assert.Equal(mapped, PackagedApp.OutsidePath(log, cache));
                Assert.Equal(Path.GetDirectoryName(mapped), PackagedApp.OutsidePath(Path.GetDirectoryName(log), cache));
                // A sibling whose name only starts like the folder is not under it.
                string sibling = local.TrimEnd(Path.DirectorySeparatorChar) + "Low" + Path.DirectorySeparatorChar + "x";
                Directory.CreateDirectory(Path.Combine(cache, "Local", "Low", "x"));
                Assert.Equal(sibling, PackagedApp.OutsidePath(sibling, cache));
            }
            finally { Directory.Delete(cache, true); }
        }

        [Fact]
        public void BorderSentenceSaysWhereTheBorderStays()
        {
            Assert.Null(PackagedApp.BorderSentence(false, true, false, false));
            Assert.Null(PackagedApp.BorderSentence(true, true, true, true));
            Assert.Contains("always shows", PackagedApp.BorderSentence(false, false, true, true));
            Assert.Contains("always shows", PackagedApp.BorderSentence(true, true, false, false));
            Assert.Contains("Screenshot borders", PackagedApp.BorderSentence(true, true, true, false));
        }

        [Fact]
        public void FirewallRepairReplacesOnlyThisHostsInboundUdpBlocks()
        {
            Assert.True(Firewall.CanReplaceBlock(1, 0, 17, Host.Binary.ToUpperInvariant()));
            Assert.False(Firewall.CanReplaceBlock(2, 0, 17, Host.Binary));
            Assert.False(Firewall.CanReplaceBlock(1, 1, 17, Host.Binary));
            Assert.False(Firewall.CanReplaceBlock(1, 0, 6, Host.Binary));
            Assert.False(Firewall.CanReplaceBlock(1, 0, 17, Host.Binary + ".other"));
        }
    }
}
