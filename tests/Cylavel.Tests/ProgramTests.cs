using System.Linq;
using Xunit;

namespace Cylavel.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void RestartDelaysGrowThenStayAtThirtySeconds()
        {
            Assert.Equal(new[] { 1, 2, 5, 15, 30, 30 }, Enumerable.Range(0, 6).Select(i => Supervision.Delay(i, 1)));
            Assert.Equal(1, Supervision.Delay(4, 75));
            Assert.Equal(1, Supervision.Delay(-3, 1));
        }

        [Fact]
        public void HostLinksAreOneArgumentInTheHostScheme()
        {
            Assert.Equal("cylavel-host://link?code=x&state=y", Program.HostLink(new[] { " \"cylavel-host://link?code=x&state=y\" " }));
            Assert.NotNull(Program.HostLink(new[] { "CYLAVEL-HOST://link" }));
            Assert.Null(Program.HostLink(new[] { "cylavel://connect" }));
            Assert.Null(Program.HostLink(new[] { "cylavel-host://link", "x" }));
            Assert.Null(Program.HostLink(new string[0]));
        }

        [Fact]
        public void OnlyTheBareUpdateLinkCountsAsOne()
        {
            Assert.True(Program.IsUpdateLink(Program.HostLink(new[] { "\"CYLAVEL-HOST://update\"" })));
            Assert.True(Program.IsUpdateLink("cylavel-host://update/"));
            foreach (var link in new[] { "cylavel-host://link", "https://update", "cylavel-host://update?code=x", "cylavel-host://update/x",
                "cylavel-host://update#x", "cylavel-host://me@update", "cylavel-host://update:99", null })
                Assert.False(Program.IsUpdateLink(link), link);
        }

        [Fact]
        public void ViewerLinksAreConnectOrSignedIn()
        {
            Assert.Equal("cylavel://connect?grant=g", Program.ViewerLink(new[] { "\"cylavel://connect?grant=g\"" }));
            Assert.NotNull(Program.ViewerLink(new[] { "cylavel://signed-in?code=c" }));
            Assert.Null(Program.ViewerLink(new[] { "cylavel://other" }));
            Assert.Null(Program.ViewerLink(new[] { "https://connect" }));
            Assert.Null(Program.ViewerLink(new[] { "cylavel://connect", "extra" }));
        }
    }
}
