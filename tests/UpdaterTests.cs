/*
 * Tests Updater against a release folder served by update-server.py, which is started with python3
 * on port 44481, and also calls Parse, Resolve and Apply directly. Release writes path and text
 * pairs into a fresh folder that serves as either a release or a game folder. Run waits for the
 * server to accept, runs Updater.Run with a progress callback that ignores its reports, and kills
 * the server in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Dorteto.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Prefix of a manifest entry line: a 64-character hex field, then 4 and a tab, so each
        /// case below appends only a path or extra fields.
        /// </summary>
        const string Entry = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef\t4\t";

        /// <summary>
        /// Arguments alternate between path and text, and the subfolders in each path are created
        /// before the file is written.
        /// </summary>
        static string Release(params string[] pathsAndTexts)
        {
            var dir = JobTests.Temp();
            for (int i = 0; i < pathsAndTexts.Length; i += 2)
            {
                var path = Path.Combine(dir, pathsAndTexts[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, pathsAndTexts[i + 1]);
            }
            return dir;
        }

        // Runs the update server stand-in on the port that test.runsettings gives Updater.Origin.
        static async Task Run(string release, string game, string key = "")
        {
            var stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs");
            using (var server = Process.Start(new ProcessStartInfo("python3", "\"" + stubs + "/update-server.py\" \"" + release + "\" 44481 " + key) { UseShellExecute = false }))
            {
                try
                {
                    // Up to 100 connect attempts 50 ms apart, about five seconds; if none
                    // succeeds, the loop ends and Updater.Run runs anyway.
                    for (int i = 0; i < 100; i++)
                    {
                        try { using (new TcpClient("127.0.0.1", 44481)) break; }
                        catch (SocketException) { Thread.Sleep(50); }
                    }
                    await Updater.Run(game, (text, percent) => { });
                }
                finally { server.Kill(); server.WaitForExit(); }
            }
        }

        [Fact]
        public async Task RunBringsTheGameFolderToTheRelease()
        {
            // News.txt changes, Data/Local/Text.txt is new and needs a new subfolder, and
            // Data/Same.txt already matches the release.
            var release = Release("News.txt", "news v2", "Data/Local/Text.txt", "text v2", "Data/Same.txt", "same");
            var game = Release("News.txt", "news v1", "Data/Same.txt", "same");
            await Run(release, game);
            foreach (var file in new[] { "News.txt", "Data/Local/Text.txt", "Data/Same.txt" })
                Assert.Equal(File.ReadAllText(Path.Combine(release, file)), File.ReadAllText(Path.Combine(game, file)));
        }

        [Fact]
        public async Task RunRemovesItsStagingFolderWhenAnUpdateFails()
        {
            // News.txt is a folder in the game but a file in the release, so replacing it fails,
            // and no .dorteto-stage-* folder may remain.
            var game = Release("News.txt/notes.txt", "a folder where the release has a file");
            await Assert.ThrowsAnyAsync<IOException>(() => Run(Release("News.txt", "news v2"), game));
            Assert.Empty(Directory.GetDirectories(game, ".dorteto-stage-*"));
        }

        [Fact]
        public async Task RunRefusesAManifestSignedWithAnotherKey()
        {
            var key = Path.Combine(JobTests.Temp(), "other-key.xml");
            // A fresh 2048-bit key pair written as XML makes the server sign with a key other than
            // the one Updater checks.
            using (var rsa = new RSACryptoServiceProvider(2048)) File.WriteAllText(key, rsa.ToXmlString(true));
            var game = Release("News.txt", "news v1");
            var error = await Assert.ThrowsAsync<IOException>(() => Run(Release("News.txt", "news v2"), game, key));
            Assert.Equal("Update signature is invalid. No files were changed.", error.Message);
            Assert.Equal("news v1", File.ReadAllText(Path.Combine(game, "News.txt")));
        }

        /// <summary>
        /// Cases in order: header version 2, an entry with an extra tab field, two paths that
        /// differ only in letter case, the launcher's own file name, and an empty entry line.
        /// </summary>
        [Theory]
        [InlineData("DORTETO-UPDATES-2\nrelease\n" + Entry + "a.txt")]
        [InlineData("DORTETO-UPDATES-1\nrelease\n" + Entry + "a.txt\textra")]
        [InlineData("DORTETO-UPDATES-1\nrelease\n" + Entry + "Data/a.txt\n" + Entry + "data/A.TXT")]
        [InlineData("DORTETO-UPDATES-1\nrelease\n" + Entry + "DORTETO Launcher.exe")]
        [InlineData("DORTETO-UPDATES-1\nrelease\n\n")]
        public void ParseRejectsBadManifests(string manifest)
        {
            Assert.Throws<IOException>(() => Updater.Parse(Encoding.UTF8.GetBytes(manifest), JobTests.Temp()));
        }

        /// <summary>
        /// Rejected cases: a backslash separator, a .. segment, the reserved device name CON, and a
        /// name ending in a dot.
        /// </summary>
        [Theory]
        [InlineData("Data\\a.txt")]
        [InlineData("Data/../a.txt")]
        [InlineData("Data/CON.txt")]
        [InlineData("Data/a.")]
        public void ResolveRejectsPathsThatAreNotPlain(string path)
        {
            Assert.Throws<IOException>(() => Updater.Resolve(JobTests.Temp(), path));
        }

        [Fact]
        public void ApplyRollsBackWhenAFileFails()
        {
            // Staged files sit under the new subfolder, and missing.txt has none, so Apply fails
            // on it; the checks then require a.txt to read old again and b.txt to be gone.
            var root = Release("a.txt", "old");
            var stage = Release("new/a.txt", "new", "new/b.txt", "added");
            var files = new List<UpdateFile> { new UpdateFile { Path = "a.txt" }, new UpdateFile { Path = "b.txt" }, new UpdateFile { Path = "missing.txt" } };
            Assert.ThrowsAny<IOException>(() => Updater.Apply(root, stage, files));
            Assert.Equal("old", File.ReadAllText(Path.Combine(root, "a.txt")));
            Assert.False(File.Exists(Path.Combine(root, "b.txt")));
        }
    }
}
