/*
 * Runs the updater against a small HTTP server on a free loopback port, which serves whatever text
 * a test puts in files, looked up by request path. xUnit builds a new instance for each test, so
 * every test gets its own listener, port and empty file table, and Dispose stops the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Valsarix.Updater;
using Xunit;

namespace QuareDex.RigCard.Tests
{
    /// <summary>
    /// Serves files from a dictionary on 127.0.0.1 and points DirtyUpdate.Feed at it; the tests
    /// of this class run one after another, so they share the static Feed safely.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, string> files = new Dictionary<string, string>();
        readonly string site;

        public UpdaterTests()
        {
            // Binding port 0 lets the OS pick a free port; the probe is stopped at once so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            site = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(site);
            listener.Start();
            Task.Run(Serve);
            DirtyUpdate.Feed = site;
        }

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                // Closing the listener in Dispose makes this wait throw, which ends the loop.
                try { c = await listener.GetContextAsync(); } catch { return; }
                string body;
                // Check("rig-card") requests Feed + "rig-card.txt", whose path here is
                // "/rig-card.txt".
                if (files.TryGetValue(c.Request.Url.AbsolutePath, out body))
                {
                    var bytes = Encoding.UTF8.GetBytes(body);
                    c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        }

        public void Dispose() { listener.Close(); }

        [Fact]
        public void NewerVersionIsOfferedWithItsAddress()
        {
            files["/rig-card.txt"] = "v1.2\r\n" + site + "RigCard.exe\r\n";
            var release = DirtyUpdate.Check("rig-card", new Version(1, 1, 0, 0));
            Assert.Equal("v1.2", release.Version);
            Assert.Equal(site + "RigCard.exe", release.Url);
        }

        [Fact]
        public void SameVersionIsNotOffered()
        {
            // 1.1 parses equal to new Version(1, 1), and Check offers only a strictly greater
            // version.
            files["/rig-card.txt"] = "1.1\n" + site + "RigCard.exe\n";
            Assert.Null(DirtyUpdate.Check("rig-card", new Version(1, 1)));
        }

        /// <summary>
        /// "v1.2" alone has too few lines, "soon" fails Version.Parse after its address passes, and
        /// "RigCard.exe" is not an absolute URI.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("v1.2")]
        [InlineData("soon\nhttp://127.0.0.1/RigCard.exe")]
        [InlineData("v1.2\nRigCard.exe")]
        public void MissingOrGarbledFeedThrows(string feed)
        {
            // With null nothing is served, so the request gets a 404, which WebClient raises as an
            // exception.
            if (feed != null) files["/rig-card.txt"] = feed;
            Assert.ThrowsAny<Exception>(() => DirtyUpdate.Check("rig-card", new Version(1, 1)));
        }

        [Fact]
        public void InstallSwapsTheExeAndCleanupDropsTheOldCopy()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rigcard-update-" + Guid.NewGuid().ToString("N"));
            string exe = Path.Combine(dir, "RigCard.exe");
            Directory.CreateDirectory(dir);
            File.WriteAllText(exe, "old build");
            files["/RigCard.exe"] = "new build";
            try
            {
                // The explicit path keeps the swap inside the temp folder rather than touching the
                // running test host.
                DirtyUpdate.Install(site + "RigCard.exe", exe);
                Assert.Equal("new build", File.ReadAllText(exe));
                Assert.Equal("old build", File.ReadAllText(exe + ".old"));

                DirtyUpdate.CleanupAfterUpdate(exe);
                Assert.False(File.Exists(exe + ".old"));
                Assert.True(File.Exists(exe));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
