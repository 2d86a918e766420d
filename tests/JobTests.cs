/*
 * Exercises the launcher in two ways: some tests run the built executable with a flag and check
 * its exit code and output, and others construct Launcher or Settings in process and reach private
 * members through reflection. Temp gives each call a fresh folder, and Game adds the layout the
 * tests treat as a game folder. The tests change static Core fields and the current user's
 * registry, so they share that state.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Dorteto.Tests
{
    public class JobTests
    {
        /// <summary>
        /// The Guid in N format gives 32 hex digits, so every call gets a new, empty folder.
        /// </summary>
        internal static string Temp()
        {
            var dir = Path.Combine(Path.GetTempPath(), "dorteto-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A Data subfolder plus an empty DORTETO-Client.exe; FindGame accepts this layout but not
        /// a bare Temp folder.
        /// </summary>
        static string Game()
        {
            var dir = Temp();
            Directory.CreateDirectory(Path.Combine(dir, "Data"));
            File.WriteAllText(Path.Combine(dir, "DORTETO-Client.exe"), "");
            return dir;
        }

        /// <summary>
        /// A wrong name makes GetField return null and the call throw NullReferenceException, and a
        /// wrong T throws InvalidCastException.
        /// </summary>
        static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        // Runs the built launcher as its users do. A failure would wait on a message box, so the
        // run has a time limit.
        static int RunLauncher(params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DORTETO Launcher.exe");
            // Each argument is wrapped in quotes so paths with spaces stay one argument.
            using (var run = Process.Start(new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false }))
            {
                // The process is killed before throwing so a hung launcher does not outlive the
                // test.
                if (!run.WaitForExit(60000)) { run.Kill(); throw new TimeoutException("The launcher did not exit."); }
                return run.ExitCode;
            }
        }

        [Fact]
        public void SelfTestWritesFourPasses()
        {
            var output = Path.Combine(Temp(), "self-test.txt");
            Assert.Equal(0, RunLauncher("--self-test", output));
            Assert.Equal(new[] { "PASS host encoding", "PASS port encoding", "PASS path traversal rejection", "PASS normal relative path" }, File.ReadAllLines(output));
        }

        [Fact]
        public void PreviewWritesTheWindowAsPng()
        {
            var output = Path.Combine(Temp(), "preview.png");
            Assert.Equal(0, RunLauncher("--preview", output));
            // A Launcher built in process supplies the expected size, so the PNG must match the
            // form's own size rather than a fixed number.
            using (var window = new Launcher(true))
            using (var image = Image.FromFile(output))
                Assert.Equal(window.Size, image.Size);
        }

        [Fact]
        public void ConfigureWritesTheConnectionValues()
        {
            Assert.Equal(0, RunLauncher("--configure"));
            Assert.True(Core.ConnectionSet());
            // Changing ParameterB under the Connection key turns ConnectionSet false, so it checks
            // the stored values and not only that the key exists.
            using (var key = Core.Key(true, @"SOFTWARE\WebZen\Mu\Connection", true)) key.SetValue("ParameterB", 1);
            Assert.False(Core.ConnectionSet());
        }

        [Fact]
        public void PlayStartsTheClientAndTheHuntAnalyzer()
        {
            var game = Game();
            var standIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client-stand-in");
            // The first copy replaces the empty client file that Game wrote, so it needs the
            // overwrite flag; the analyzer name does not exist yet.
            File.Copy(standIn, Path.Combine(game, "DORTETO-Client.exe"), true);
            File.Copy(standIn, Path.Combine(game, "DORTETO Hunt Analyzer.exe"));
            Core.GameDir = game;
            Core.Configure();
            var server = new TcpListener(IPAddress.Loopback, Core.Port);
            server.Start();
            // Mono posts a form thread's awaits to the first thread that made a control, which no
            // loop pumps here: the launcher runs unshown with no synchronization context instead.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SynchronizationContext.SetSynchronizationContext(null);
            var launcher = new Launcher(true);
            // updateReady and LaunchGame are private, so if either name changes in Launcher,
            // GetField or GetMethod returns null and this line throws.
            typeof(Launcher).GetField("updateReady", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(launcher, true);
            var play = (Task)typeof(Launcher).GetMethod("LaunchGame", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(launcher, null);
            // A failure would wait on a message box, so the launch has a time limit.
            var finished = play.Wait(60000);
            server.Stop();
            // The stand-ins write their lines once they run, a moment after they are started.
            var logFile = Path.Combine(game, "stand-in.log");
            // At most 100 polls of 50 ms, about five seconds, waiting for the log to hold two
            // lines.
            for (int i = 0; i < 100 && (!File.Exists(logFile) || File.ReadAllLines(logFile).Length < 2); i++) Thread.Sleep(50);
            var log = File.ReadAllLines(logFile);
            // The second space-separated word of each line is a process id; both processes are
            // killed before any assertion, so a failing test leaves none running.
            foreach (var line in log) Process.GetProcessById(int.Parse(line.Split(' ')[1])).Kill();
            Assert.True(finished);
            Assert.Equal(2, log.Length);
            // Exactly one line must be the client with the connect arguments, and the analyzer
            // line must carry that client's process id after --pid.
            var client = log.Single(line => line.EndsWith("DORTETO-Client.exe connect /u203.0.113.10 /p44405"));
            Assert.Contains(log, line => line.EndsWith("DORTETO Hunt Analyzer.exe --pid " + client.Split(' ')[1]));
            Assert.Equal(FormWindowState.Minimized, launcher.WindowState);
            launcher.Dispose();
        }

        [Fact]
        public void SettingsShowStoredValuesWithinTheirRanges()
        {
            // With no Config key, Settings shows its defaults: resolution index 1, window and
            // sound on, music off, volume 5.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\WebZen\Mu\Config", false);
            using (var settings = new Settings())
            {
                Assert.Equal(1, Field<ComboBox>(settings, "resolution").SelectedIndex);
                Assert.Equal(new[] { true, false, true }, new[] { "window", "music", "sound" }.Select(n => Field<CheckBox>(settings, n).Checked));
                Assert.Equal(5, Field<TrackBar>(settings, "volume").Value);
            }
            // Out-of-range stored values: Resolution 9 falls back to index 1 and VolumeLevel 15 is
            // cut to 10.
            using (var key = Core.Key(false, @"SOFTWARE\WebZen\Mu\Config", true)) { key.SetValue("Resolution", 9); key.SetValue("VolumeLevel", 15); }
            using (var settings = new Settings())
            {
                Assert.Equal(1, Field<ComboBox>(settings, "resolution").SelectedIndex);
                Assert.Equal(10, Field<TrackBar>(settings, "volume").Value);
            }
        }

        [Fact]
        public void FindGameTakesTheLauncherFolderThenAValidSavedPath()
        {
            // BaseDir and Pref are static, so the finally block restores them for the tests that
            // follow.
            string baseDir = Core.BaseDir, pref = Core.Pref;
            try
            {
                Core.Pref = Temp();
                var saved = Path.Combine(Core.Pref, "game-path.txt");
                Core.BaseDir = Game();
                File.WriteAllText(saved, Game());
                // BaseDir is a valid game folder here, so it wins over the valid saved path.
                Core.FindGame();
                Assert.Equal(Core.BaseDir, Core.GameDir);
                Core.BaseDir = Temp();
                // BaseDir is now a bare folder, so the path stored in game-path.txt is used.
                Core.FindGame();
                Assert.Equal(File.ReadAllText(saved), Core.GameDir);
                File.WriteAllText(saved, Temp());
                // With both folders bare, GameDir falls back to BaseDir.
                Core.FindGame();
                Assert.Equal(Core.BaseDir, Core.GameDir);
            }
            finally { Core.BaseDir = baseDir; Core.Pref = pref; }
        }
    }
}
