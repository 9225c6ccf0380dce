/*
 * End-to-end tests of the studio. Each test builds a window on a fresh install through
 * StudioDriver, feeds it a recording from Setup.Recording as surah 108, and checks rows, status
 * text, enabled buttons and exported files. Stretch n spans (n−1)×1.2 to (n−1)×1.2+0.6 seconds, so
 * ayah 2 is 1.2 to 1.8 s and a three-stretch recording lasts 3.6 s. Check runs the headless
 * readiness check with stdout captured. For cancel, a FIFO takes the recording's place, which
 * holds the engine's probe until the job is ended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Melretro.Release;
using Xunit;

namespace Melretro.Tests {
    public class StudioTests {
        private static int Check(Install install, string root, StringWriter output) {
            TextWriter console = Console.Out;
            // Console.Out is swapped for the writer during the call and restored in finally; the
            // same writer collects the output of every call it is given.
            Console.SetOut(output);
            try { return Studio.Check(install.Payload, root, install.Python, install.FFmpeg, install.FFprobe); } finally { Console.SetOut(console); }
        }

        [Fact]
        public void CheckNeedsTheWholeLibraryAndAReadyEngine() {
            string root;
            Install install = Setup.Installed(out root);
            StringWriter output = new StringWriter();
            // A fresh install fails because the packaged library has fewer than 77 editions.
            Assert.Equal(1, Check(install, root, output));
            string translations = Path.Combine(root, "data", "translations"), english = File.ReadAllText(Path.Combine(translations, "en.json"));
            // Pads the translations folder to 77 files with copies of en.json, each with its own
            // id, e.g. with 5 files present it writes copy5 through copy76.
            for (int copy = Directory.GetFiles(translations).Length; copy < 77; copy++)
                File.WriteAllText(Path.Combine(translations, "copy" + copy + ".json"), english.Replace("\"id\":\"en\"", "\"id\":\"copy" + copy + "\""));
            Assert.Equal(0, Check(install, root, output));
            Assert.Equal("MELRETRO_WINDOWS_READY 114 77 TURBO", output.ToString().Trim());
            // Removing the turbo model's config.json makes the same check fail again.
            File.Delete(Path.Combine(root, "models", "turbo", "config.json"));
            Assert.Equal(1, Check(install, root, output));
        }

        private static string Arabic(string root, int surah, int ayah) {
            // arabic.json holds a surahs array, each with an ayahs array of strings; MaxJsonLength
            // is raised to int.MaxValue so the whole file is read at once.
            Dictionary<string, object> library = (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(File.ReadAllText(Path.Combine(root, "data", "arabic.json")));
            // Surah and ayah are 1-based, e.g. surah 108, ayah 2 reads surahs[107].ayahs[1].
            return (string)((object[])((Dictionary<string, object>)((object[])library["surahs"])[surah - 1])["ayahs"])[ayah - 1];
        }

        /// <summary>Transcribes a recording of the given number of stretches as surah 108, which has 3 ayahs.</summary>
        private static void Transcribe(StudioDriver studio, int stretches) {
            studio.Click("chooseAudio", StudioDriver.FileName(Setup.Recording(stretches)));
            // Index 107 selects surah 108 in the zero-based list.
            studio.Get<ComboBox>("surah").SelectedIndex = 107;
            studio.Click("transcribe");
            // The transcription runs in the background, so the test waits until no job is current.
            studio.Until(() => !studio.Busy);
        }

        [Fact]
        public void TranscriptionMatchesEveryAyahAndUnlocksTheExports() {
            // Uses the wrapper that writes a line to stderr first; the transcription must still
            // match every ayah.
            using (StudioDriver studio = new StudioDriver(warns: true)) {
                Transcribe(studio, 3);
                ListView view = studio.Get<ListView>("view");
                Assert.Equal(new[] { "1", "2", "3" }, view.Items.Cast<ListViewItem>().Select(item => item.SubItems[0].Text));
                // Row 2 covers the second stretch: it starts at 1.2 s and ends at 1.8 s.
                Assert.Equal("00:00:01.200", view.Items[1].SubItems[1].Text);
                Assert.Equal("00:00:01.800", view.Items[1].SubItems[2].Text);
                Assert.Equal(Arabic(studio.Root, 108, 1), view.Items[0].SubItems[3].Text);
                Assert.Equal("تأكدت 3 من 3 آية", studio.Status);
                // Both exports unlock only once all 3 ayahs are confirmed.
                Assert.True(studio.Get<Button>("render").Enabled && studio.Get<Button>("arabicSrt").Enabled);
            }
        }

        [Fact]
        public void AShortOrUnreadableRecordingLeavesTheExportsLocked() {
            using (StudioDriver studio = new StudioDriver()) {
                // Two stretches for a three-ayah surah give two rows, and the status says export
                // is held.
                Transcribe(studio, 2);
                Assert.Equal(2, studio.Get<ListView>("view").Items.Count);
                Assert.StartsWith("تأكدت 2 من 3 آية · التصدير متوقف", studio.Status);
                Assert.False(studio.Get<Button>("render").Enabled || studio.Get<Button>("arabicSrt").Enabled);

                string unreadable = Path.Combine(Setup.Folder(), "notes.wav");
                // A text file with a .wav name; the status names the file, the rows are cleared
                // and rendering stays off.
                File.WriteAllText(unreadable, "not a recording");
                studio.Click("chooseAudio", StudioDriver.FileName(unreadable));
                studio.Click("transcribe");
                studio.Until(() => !studio.Busy);
                Assert.Equal("تعذّر قراءة الملف: notes.wav", studio.Status);
                Assert.Empty(studio.Get<ListView>("view").Items);
                Assert.False(studio.Get<Button>("render").Enabled);
            }
        }

        private static string Probe(string video) {
            // Compact output without keys prints codec|width|height for the video stream, the
            // codec for the audio stream and then the format's duration, one per line.
            return Setup.Run("ffprobe", "-v error -show_entries stream=codec_name,width,height:format=duration -of compact=p=0:nk=1 \"" + video + "\"");
        }

        [Fact]
        public void ExportsWriteTheVideoAndBothCaptionFiles() {
            using (StudioDriver studio = new StudioDriver()) {
                Transcribe(studio, 3);
                string folder = Setup.Folder(), arabic = Path.Combine(folder, "ar.srt"), english = Path.Combine(folder, "en.srt");
                studio.Click("arabicSrt", StudioDriver.FileName(arabic));
                studio.Until(() => !studio.Busy);
                // Cues are split on blank lines, so each holds its number, its time span and its
                // text.
                string[] cues = File.ReadAllText(arabic).Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(3, cues.Length);
                // Cue 2 uses the SRT comma form of the row's 1.2 to 1.8 s span.
                Assert.Equal("2\n00:00:01,200 --> 00:00:01,800\n" + Arabic(studio.Root, 108, 2), cues[1]);
                Assert.True(File.Exists(Path.Combine(folder, "ar.source.json")));

                ComboBox edition = studio.Get<ComboBox>("edition");
                // The edition is chosen by its display text, since its index depends on how many
                // editions the library holds.
                edition.SelectedIndex = edition.Items.Cast<object>().ToList().FindIndex(item => item.ToString() == "English · Saheeh International");
                studio.Click("translationSrt", StudioDriver.FileName(english));
                studio.Until(() => !studio.Busy);
                // Ayah 3 spans 2.4 to 3.0 s, the third stretch.
                Assert.Contains("00:00:02,400 --> 00:00:03,000\nIndeed, your enemy is the one cut off\n", File.ReadAllText(english));

                string wide = Path.Combine(folder, "wide.mp4"), tall = Path.Combine(folder, "tall.mp4"), background = Path.Combine(folder, "background.png");
                // A single 640×480 test frame serves as background; aspect index 1 renders
                // 1920×1080, and after a reset index 0 renders 1080×1920, both lasting the
                // recording's 3.6 s.
                Setup.Run("ffmpeg", "-v error -f lavfi -i testsrc=s=640x480 -frames:v 1 \"" + background + "\"");
                studio.Click("chooseBackground", StudioDriver.FileName(background));
                studio.Get<ComboBox>("aspect").SelectedIndex = 1;
                studio.Click("render", StudioDriver.FileName(wide));
                studio.Until(() => !studio.Busy);
                Assert.Equal("h264|1920|1080\naac\n3.600000\n", Probe(wide));
                studio.Click("resetBackground");
                studio.Get<ComboBox>("aspect").SelectedIndex = 0;
                studio.Click("render", StudioDriver.FileName(tall));
                studio.Until(() => !studio.Busy);
                Assert.Equal("h264|1080|1920\naac\n3.600000\n", Probe(tall));

                // ar.source.json stays after ar.srt is deleted, so the export is refused with a
                // status message and no file is written.
                File.Delete(arabic);
                studio.Click("arabicSrt", StudioDriver.FileName(arabic));
                Assert.Equal("الملف أو بيانات مصدره موجودين. اختار اسم جديد للحفظ.", studio.Status);
                Assert.False(File.Exists(arabic));
            }
        }

        private static bool Running(string path) {
            return Directory.GetDirectories("/proc").Any(process => {
                try { return File.ReadAllText(Path.Combine(process, "cmdline")).Contains(path); } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
            });
        }

        [Fact]
        public void CancelEndsATranscriptionAndWhatItStarted() {
            using (StudioDriver studio = new StudioDriver()) {
                string recording = Setup.Recording(1);
                studio.Click("chooseAudio", StudioDriver.FileName(recording));
                // Now a pipe that nobody writes to: the engine's ffprobe waits on it until it is ended.
                File.Delete(recording);
                Setup.Run("mkfifo", "\"" + recording + "\"");
                studio.Get<ComboBox>("surah").SelectedIndex = 107;
                studio.Click("transcribe");
                // Waits until some process has the FIFO on its command line, so the engine is
                // really blocked on it.
                studio.Until(() => Running(recording));
                string question = null;
                // Closing while busy asks a question; answering No must leave the window open with
                // the job still running.
                studio.Answering(studio.Window.Close, StudioDriver.Message(text => question = text, DialogResult.No));
                Assert.Equal("فيه عملية شغالة. تلغيها وتقفل آياتي؟", question);
                Assert.True(studio.Window.Visible && studio.Busy);
                studio.Click("cancel");
                studio.Until(() => !studio.Busy);
                Assert.Equal("اتلغت العملية.", studio.Status);
                Assert.False(studio.Get<Button>("render").Enabled);
                // Within 10 s of the cancel, no process may still name the FIFO, so the processes
                // the job started have ended too.
                studio.Until(() => !Running(recording), 10);
            }
        }

        [Fact]
        public void ImportAddsANewEditionAndReportsABrokenFile() {
            using (StudioDriver studio = new StudioDriver()) {
                Transcribe(studio, 3);
                string folder = Setup.Folder(), added = Path.Combine(folder, "added.json"), broken = Path.Combine(folder, "broken.json"), message = null;
                // An importable copy of en.json with a new id and edition name, beside a truncated
                // JSON file.
                File.WriteAllText(added, File.ReadAllText(Path.Combine(studio.Root, "data", "translations", "en.json"))
                    .Replace("\"id\":\"en\"", "\"id\":\"en-test\"").Replace("Saheeh International", "Test Edition"));
                File.WriteAllText(broken, "{\"id\": \"broken\",");
                // Both files go into one file-dialog name, each quoted; the message box reports
                // one added edition and an error line for broken.json.
                studio.Click("import", StudioDriver.FileName("\"" + added + "\" \"" + broken + "\""), StudioDriver.Message(text => message = text));
                Assert.StartsWith("اتضافت 1 ترجمة.", message);
                Assert.Contains("broken.json: ", message);
                studio.Until(() => !studio.Busy);
                Assert.Contains("English · Test Edition", studio.Get<ComboBox>("edition").Items.Cast<object>().Select(item => item.ToString()));
                // The reload keeps the surah, and with it the verified rows and the exports.
                Assert.Equal(3, studio.Get<ListView>("view").Items.Count);
                Assert.True(studio.Get<Button>("render").Enabled);
                studio.Click("import", StudioDriver.FileName(added), StudioDriver.Message(text => message = text));
                // Importing the same id again adds nothing and names the edition that already
                // exists.
                Assert.Equal("اتضافت 0 ترجمة.\nadded.json: الترجمة en-test موجودة بالفعل.", message.Replace(Environment.NewLine, "\n"));
                studio.Until(() => !studio.Busy);

                // A reinstall keeps the imported edition, which the package lacks.
                File.Delete(Path.Combine(studio.Root, "runtime-" + Install.Version, "ready"));
                new Install(studio.Root).Prepare(delegate { }, System.Threading.CancellationToken.None);
                Assert.True(File.Exists(Path.Combine(studio.Root, "data", "translations", "en-test.json")));
            }
        }
    }
}
