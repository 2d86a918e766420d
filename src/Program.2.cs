/*
 * Runs one of four modes chosen from the command line. It can run Core's configuration, render a
 * preview of the launcher window to a PNG, or run a self-test of Core's host and port encoding and
 * path checks that writes a pass report. Otherwise it runs the interactive launcher. Any exception
 * is logged through Core.Log and ends with exit code 1.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Dorteto {
static class Program {
    [STAThread]
    static int Main(string[] args) {
        try {
            // --configure is handled before visual styles and Core.FindGame. If it fails, it exits
            // with 1 without showing a message box.
            if (args.Contains("--configure")) { Core.Configure(); return 0; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Core.FindGame();
            if (args.Length == 2 && args[0] == "--preview") {
                var preview = new Launcher(true);
                try {
                    preview.Show();
                    // DoEvents processes pending messages so the shown form can lay out and paint
                    // before DrawToBitmap copies its client area into a bitmap the size of the
                    // whole window.
                    Application.DoEvents();
                    using (var bitmap = new System.Drawing.Bitmap(preview.Width, preview.Height)) {
                        preview.DrawToBitmap(bitmap, preview.ClientRectangle);
                        bitmap.Save(args[1], ImageFormat.Png);
                    }
                    preview.Close();
                }
                finally { preview.Dispose(); }
                return 0;
            }
            if (args.Length == 2 && args[0] == "--self-test") {
                var sb = new StringBuilder();
                // Each check compares Core's output for a fixed input against a fixed expected
                // value. A mismatch throws, so the report file is never written.
                if (Core.EncodeHost("203.0.113.24") != ">76A<54D?55G") throw new Exception("Host encoding test failed");
                sb.AppendLine("PASS host encoding");
                if (Core.EncodePort("203.0.113.24", 44405) != 44409) throw new Exception("Port encoding test failed");
                sb.AppendLine("PASS port encoding");
                // Each of these paths must make SafePath throw IOException: parent-directory
                // steps, a drive-rooted path, steps that climb above Data, and a name with a
                // colon. If SafePath returns normally for any of them, the test throws.
                foreach (var unsafePath in new[] { "..\\escape.txt", "C:\\escape.txt", "Data\\..\\..\\escape", "file:stream" }) {
                    bool rejected = false;
                    try { Core.SafePath(Core.BaseDir, unsafePath); }
                    catch (IOException) { rejected = true; }
                    if (!rejected) throw new Exception("Path safety test failed");
                }
                sb.AppendLine("PASS path traversal rejection");
                // A plain relative path under Data must pass. If it throws, the outer catch logs
                // the error and the process exits with 1.
                Core.SafePath(Core.BaseDir, "Data\\test.bmd");
                sb.AppendLine("PASS normal relative path");
                File.WriteAllText(args[1], sb.ToString());
                return 0;
            }
            Application.Run(new Launcher(false));
            return 0;
        } catch (Exception ex) { Core.Log(ex); if (args.Contains("--configure")) return 1; MessageBox.Show(ex.Message, "DORTETO"); return 1; }
    }
}
/// <summary>
/// Plain holder of a relative path, a hash string and a byte size, with no validation.
/// </summary>
class UpdateFile { public string Path, Hash; public long Size; }
}
