/*
 * Checks two Core helpers: SafePath joins relative paths under a root, and Online reports whether
 * a loopback listener on Core.Port accepts a connection (true while it runs, false after Stop).
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Dorteto.Tests
{
    public class CoreTests
    {
        [Fact]
        public void SafePathKeepsPathsInsideTheRoot()
        {
            var root = Path.Combine(JobTests.Temp(), "Game");
            Assert.Equal(Path.Combine(root, "Data", "test.bmd"), Core.SafePath(root, "Data\\test.bmd"));
            // "../Game2/x" resolves to a sibling whose path starts with the root's text, so
            // containment must hold by folder, not by string prefix.
            foreach (var outside in new[] { "../escape.txt", Path.GetFullPath("/escape.txt"), "Data/file:stream", "../Game2/x" })
                Assert.Throws<IOException>(() => Core.SafePath(root, outside));
        }

        [Fact]
        public async Task OnlineAnswersWhetherTheServerAccepts()
        {
            var server = new TcpListener(IPAddress.Loopback, Core.Port);
            server.Start();
            Assert.True(await Core.Online());
            server.Stop();
            Assert.False(await Core.Online());
        }
    }
}
