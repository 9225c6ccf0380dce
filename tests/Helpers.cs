/*
 * Shared fixtures for the tests. Setup finds the repository from the test binary's folder and
 * reads the asset pins embedded in the product assembly. It serves the packaged mirror with a
 * Python HTTP server on the host and port of the pinned ffmpeg URL, and hands out fresh folders
 * under one per-process temp directory that is deleted when the app domain unloads. StudioDriver
 * builds the studio window by reflection on a prepared install, pumps its message loop while
 * waiting on conditions, and answers modal dialogs from a timer. Test parallelization is off for
 * the assembly because the mirror process and the scratch tree are static and shared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Melretro.Release;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melretro.Tests {
    /// <summary>
    /// The download mirror that the build made, served the way the README's start command serves it,
    /// at the base URL written into the asset lock; and fresh installs prepared from it.
    /// </summary>
    internal static class Setup {
        internal static readonly string Repository = FindRepository();
        /// <summary>
        /// The pins come from the resource the product assembly embeds as melretro.assets, so tests
        /// use the same URLs and file names as the installer; the ffmpeg URL's host and port decide
        /// where the mirror listens.
        /// </summary>
        internal static readonly AssetLock Pins = new JavaScriptSerializer().Deserialize<AssetLock>(
            new StreamReader(typeof(Install).Assembly.GetManifestResourceStream("melretro.assets")).ReadToEnd());
        /// <summary>
        /// The process id in the name keeps two concurrent test runs out of each other's folders;
        /// every Folder call adds a GUID subfolder beneath it.
        /// </summary>
        private static readonly string scratch = Path.Combine(Path.GetTempPath(), "melretro-tests-" + Process.GetCurrentProcess().Id);
        /// <summary>
        /// The one mirror server, null while it is down; Up and Down check it so repeated calls do
        /// nothing.
        /// </summary>
        private static Process mirror;

        static Setup() {
            // The mirror is stopped before the scratch tree is deleted; an IOException from the
            // delete is swallowed so unloading goes on.
            AppDomain.CurrentDomain.DomainUnload += delegate { Down(); try { Directory.Delete(scratch, true); } catch (IOException) { } };
        }

        private static string FindRepository() {
            // TrimEnd drops a trailing slash so GetDirectoryName yields the parent, e.g.
            // "/repo/bin/Debug/" becomes "/repo/bin/Debug" and then "/repo/bin", instead of the
            // same folder again.
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "Melretro.csproj"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }

        internal static string Folder() {
            string folder = Path.Combine(scratch, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static void Up() {
            if (mirror != null) return;
            Uri address = new Uri(Pins.ffmpeg.url);
            // exec makes python3 replace the shell, so this Process is the server itself and Kill
            // in Down stops it; output is discarded, and the served folder is obj/package/mirror,
            // which the build fills.
            mirror = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"exec python3 -m http.server " + address.Port + " --bind " + address.Host + " --directory '"
                + Path.Combine(Repository, "obj", "package", "mirror") + "' >/dev/null 2>&1\"") { UseShellExecute = false });
            for (int attempt = 0; ; attempt++) {
                // Polls with a TCP connect every 100 ms; once attempt passes 100, roughly ten
                // seconds in, the last SocketException is rethrown.
                try { using (new TcpClient(address.Host, address.Port)) return; } catch (SocketException) { if (attempt > 100) throw; Thread.Sleep(100); }
            }
        }

        internal static void Down() {
            if (mirror == null) return;
            // Kill throws InvalidOperationException when the server has already exited; that is
            // ignored, and the field is cleared either way so the next Up starts a new server.
            try { mirror.Kill(); mirror.WaitForExit(); } catch (InvalidOperationException) { }
            mirror = null;
        }

        /// <summary>A folder that Install.Prepare has made ready.</summary>
        internal static Install Installed(out string root) {
            // Prepare downloads the pinned assets, so the mirror must be up; progress reports are
            // dropped and the run cannot be cancelled.
            Up();
            root = Folder();
            Install install = new Install(root);
            install.Prepare(delegate { }, CancellationToken.None);
            return install;
        }

        internal static string Run(string file, string arguments) {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })) {
                // Stderr is read asynchronously while stdout is read to the end, so neither pipe
                // can fill and stall the child; a nonzero exit fails the test with the command and
                // its stderr.
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, file + " " + arguments + "\n" + error.Result);
                return output;
            }
        }

        /// <summary>A recording of voiced stretches of 0.6 s, each followed by 0.6 s of silence.</summary>
        internal static string Recording(int stretches) {
            string path = Path.Combine(Folder(), "recitation.wav");
            // The expression gives a 0.5-amplitude 440 Hz tone for the first 0.6 s of every 1.2 s
            // and zero for the rest, at 16 kHz; the duration uses the invariant culture so the
            // decimal point stays a dot, e.g. 3 stretches give d=3.6.
            Run("ffmpeg", "-v error -f lavfi -i \"aevalsrc='if(lt(mod(t,1.2),0.6),0.5*sin(2*PI*440*t),0)':d=" + (stretches * 1.2).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":s=16000\" \"" + path + "\"");
            return path;
        }
    }

    /// <summary>Drives the studio window the way a user does: its buttons, lists and dialogs.</summary>
    internal sealed class StudioDriver : IDisposable {
        internal readonly Form Window;
        internal readonly string Root;

        /// <param name="warns">The engine's runtime first writes a warning in a Windows code page (cp1256) to stderr.</param>
        internal StudioDriver(bool warns = false) {
            Install install = Setup.Installed(out Root);
            string python = install.Python;
            if (warns) {
                // The wrapper writes a fixed line to stderr and then runs the real python build
                // through mono, so the engine's stderr starts with that line.
                python = Path.Combine(Root, "python-warns");
                File.WriteAllText(python, "#!/bin/sh\nprintf 'warning: \\307\\344\\n' >&2\nexec mono '" + install.Python + "' \"$@\"\n");
                // chmod lets the wrapper be started directly as the window's python path.
                Setup.Run("chmod", "+x \"" + python + "\"");
            }
            // StudioWindow is a non-public nested type, named by reflection with '+'; it is built
            // through its non-public constructor with the install's paths.
            Type type = typeof(Install).Assembly.GetType("Melretro.Release.Studio+StudioWindow");
            Window = (Form)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.NonPublic, null,
                new object[] { install.Payload, Root, python, install.FFmpeg, install.FFprobe, false }, null);
            Window.Show();
            // Pumps the message loop until the window's private libraryReady flag is set, i.e. the
            // library has loaded.
            Until(() => Get<bool>("libraryReady"));
        }

        /// <summary>
        /// Reads a private instance field of the window by name; a misspelled name makes GetField
        /// return null and the call throw.
        /// </summary>
        internal T Get<T>(string field) { return (T)Window.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Window); }
        internal string Status { get { return Get<Label>("status").Text; } }
        /// <summary>
        /// The window counts as busy while its private current field holds a job.
        /// </summary>
        internal bool Busy { get { return Get<object>("current") != null; } }

        internal void Until(Func<bool> condition, int seconds = 120) {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition()) {
                // DoEvents keeps the window's events and its timers running while the test thread
                // waits; on timeout the status text goes into the exception.
                Application.DoEvents(); Thread.Sleep(10);
                if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("studio: " + Status);
            }
        }

        internal void Click(string button, params Action<Form>[] steps) { Answering(() => Get<Button>(button).PerformClick(), steps); }

        /// <summary>Does what a user does; each modal window that opens is answered by the next step, in order.</summary>
        internal void Answering(Action action, params Action<Form>[] steps) {
            Queue<Action<Form>> answers = new Queue<Action<Form>>(steps);
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            Form answered = null;
            timer.Tick += delegate {
                // A WinForms timer ticks on the UI thread, also inside the nested loop of a modal
                // dialog that action has opened, so steps run while action is still blocked;
                // answered keeps the same dialog from being answered twice while it closes.
                Form modal = Application.OpenForms.Cast<Form>().LastOrDefault(form => form != Window && form.Visible && form != answered);
                if (modal == null || answers.Count == 0) return;
                answered = modal;
                answers.Dequeue()(modal);
            };
            timer.Start();
            // After action returns, waits up to 60 s for every step to be used; the timer is
            // disposed even on failure so it cannot answer dialogs of a later call.
            try { action(); Until(() => answers.Count == 0, 60); } finally { timer.Dispose(); }
        }

        /// <summary>Types a name into a file dialog's name box and presses its accept button.</summary>
        internal static Action<Form> FileName(string text) {
            return dialog => {
                // The exact type check skips ComboBox subclasses, so only a plain drop-down
                // ComboBox counts as the name box.
                ComboBox name = All(dialog).OfType<ComboBox>().First(box => box.GetType() == typeof(ComboBox) && box.DropDownStyle == ComboBoxStyle.DropDown);
                name.Text = text;
                dialog.AcceptButton.PerformClick();
            };
        }

        /// <summary>Reads a message box and presses the button that gives the answer.</summary>
        internal static Action<Form> Message(Action<string> read, DialogResult answer = DialogResult.OK) {
            return box => {
                // The text comes from the box form's private msgbox_text field; the button is
                // found by a caption equal to the DialogResult name, e.g. "No" for
                // DialogResult.No.
                read((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                All(box).OfType<Button>().First(button => button.Text == answer.ToString()).PerformClick();
            };
        }

        private static IEnumerable<Control> All(Control parent) {
            // Depth-first: each control is yielded before its own children.
            foreach (Control child in parent.Controls) { yield return child; foreach (Control inner in All(child)) yield return inner; }
        }

        public void Dispose() { Window.Dispose(); }
    }
}
