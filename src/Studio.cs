/*
 * Shows a right-to-left desktop window that runs a Python worker as a child process. The worker
 * loads the surah and edition lists, transcribes an audio file against a chosen surah, imports
 * translation JSON, and exports SRT or MP4. Every action goes through Work, which sends one JSON
 * request on standard input and reads newline-delimited JSON messages from standard output. Those
 * lines are marshalled to the UI thread, and Receive routes them to a per-action callback. At most
 * one child is tracked in current, and RefreshControls derives every enabled state from it and
 * from the complete and libraryReady flags. Check mode runs the same window hidden, loads the
 * library once, and reports readiness through the return code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Melretro.Release {
    /// <summary>
    /// Entry points for the two ways the window is used; both block until the window closes because
    /// they call ShowDialog.
    /// </summary>
    internal static class Studio {
        internal static void Open(string payloadRoot, string dataRoot, string python, string ffmpeg, string ffprobe) {
            // Runs the interactive window modally; the using block disposes the form after it
            // closes.
            using (StudioWindow studio = new StudioWindow(payloadRoot, dataRoot, python, ffmpeg, ffprobe, false)) studio.ShowDialog();
        }

        /// <summary>
        /// Prints the readiness line and returns 0 only when the hidden window recorded a
        /// CheckSummary. A failed launch, a worker that ends without a result, a short library or
        /// the check timer all leave it null, giving 1.
        /// </summary>
        internal static int Check(string payloadRoot, string dataRoot, string python, string ffmpeg, string ffprobe) {
            using (StudioWindow studio = new StudioWindow(payloadRoot, dataRoot, python, ffmpeg, ffprobe, true)) {
                studio.ShowDialog();
                if (studio.CheckSummary != null) { Console.WriteLine(studio.CheckSummary); return 0; }
                return 1;
            }
        }

        /// <summary>
        /// The form owns all UI state and the single running worker. Handlers that touch controls
        /// run on the UI thread, since output lines from the child are posted back through
        /// BeginInvoke before they are read.
        /// </summary>
        private sealed class StudioWindow : Form {
            /// <summary>
            /// Set only in check mode, by LoadLibrary's result callback, when the counts and the
            /// engine flag pass; stays null otherwise.
            /// </summary>
            internal string CheckSummary { get; private set; }
            private static readonly Color Background = Color.FromArgb(8, 21, 40);
            private static readonly Color PanelColor = Color.FromArgb(17, 34, 54);
            private static readonly Color Accent = Color.FromArgb(53, 219, 237);
            /// <summary>
            /// Writes no BOM, so the child's JSON reader sees plain UTF-8. Encoding throws on
            /// invalid characters rather than substituting. The child's output is decoded with
            /// Encoding.UTF8 instead, which substitutes, so a stray byte cannot throw on a reader
            /// thread.
            /// </summary>
            private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
            /// <summary>
            /// Full path of the Python entry script; its directory is also the child's working
            /// directory, and the launcher snippet in Work puts it first on sys.path.
            /// </summary>
            private readonly string worker;
            /// <summary>
            /// Locations under dataRoot that are passed to every worker run as --data, --model and
            /// --scratch.
            /// </summary>
            private readonly string data;
            private readonly string model;
            private readonly string scratch;
            private readonly string python;
            private readonly string ffmpeg;
            private readonly string ffprobe;
            /// <summary>
            /// True when opened through Check: the window is invisible, the library result closes
            /// it, and failures are also written to standard error.
            /// </summary>
            private readonly bool check;
            /// <summary>
            /// Serializes each request and parses each output line; MaxJsonLength also serves as
            /// the cap Receive uses to drop overlong lines before parsing.
            /// </summary>
            private readonly JavaScriptSerializer wire = new JavaScriptSerializer { MaxJsonLength = 12582912, RecursionLimit = 40 };
            private readonly TableLayoutPanel layout = new TableLayoutPanel();
            private readonly ComboBox surah = new ComboBox();
            private readonly ComboBox edition = new ComboBox();
            private readonly ComboBox aspect = new ComboBox();
            private readonly Label audioInfo = new Label();
            private readonly Label backgroundInfo = new Label();
            private readonly Label status = new Label();
            private readonly ListView view = new ListView();
            private readonly Button chooseAudio;
            private readonly Button chooseBackground;
            private readonly Button resetBackground;
            private readonly Button transcribe;
            private readonly Button import;
            private readonly Button render;
            private readonly Button arabicSrt;
            private readonly Button translationSrt;
            private readonly Button cancel;
            /// <summary>
            /// Created only in check mode, so null means interactive; OnClosing tests for null
            /// before stopping it.
            /// </summary>
            private readonly Timer checkTimeout;
            /// <summary>
            /// The one running worker, or null when idle. Work refuses to start another while it is
            /// set, and Receive ignores lines from any Child that is no longer current.
            /// </summary>
            private Child current;
            private string audioPath;
            private string backgroundPath;
            /// <summary>
            /// Rows of the last transcription as deserialized from the worker; they are sent back
            /// unchanged as the rows of a render or subtitles request.
            /// </summary>
            private object[] rows = new object[0];
            /// <summary>
            /// True only when the last transcription matched every expected ayah; the export
            /// buttons and Save depend on it.
            /// </summary>
            private bool complete;
            /// <summary>
            /// True once the library load returned exactly 114 surahs and a ready engine; gates the
            /// combos, transcription and import.
            /// </summary>
            private bool libraryReady;
            /// <summary>
            /// Set in OnClosing once closing goes ahead. Afterwards RefreshControls disables
            /// everything, Work starts nothing and Receive drops all output.
            /// </summary>
            private bool closing;
            /// <summary>
            /// True only while LoadLibrary refills the combos, so the surah change handler keeps
            /// the current rows.
            /// </summary>
            private bool reloading;

            internal StudioWindow(string payloadRoot, string dataRoot, string python, string ffmpeg, string ffprobe, bool check) {
                worker = Path.Combine(payloadRoot, "engine", "desktop_engine.py");
                data = Path.Combine(dataRoot, "data");
                model = Path.Combine(dataRoot, "models", "turbo");
                scratch = Path.Combine(dataRoot, "scratch");
                this.python = python;
                this.ffmpeg = ffmpeg;
                this.ffprobe = ffprobe;
                this.check = check;
                Text = "آياتي — استوديو ويندوز المحلي";
                StartPosition = FormStartPosition.CenterScreen;
                Size = new Size(1080, 695);
                MinimumSize = new Size(835, 580);
                AutoScaleMode = AutoScaleMode.Dpi;
                RightToLeft = RightToLeft.Yes;
                RightToLeftLayout = true;
                Font = new Font("Segoe UI", 11);
                BackColor = Background;
                ForeColor = Color.WhiteSmoke;

                layout.Dock = DockStyle.Fill;
                layout.ColumnCount = 1;
                layout.RowCount = 8;
                layout.Padding = new Padding(16);
                // Eight rows in order: title, note, audio bar, background bar, options bar, list,
                // actions bar and status. The 0 entry marks row 5, which takes all remaining
                // height as a 100 percent row; the others are fixed pixels.
                foreach (int height in new[] { 54, 46, 44, 50, 48, 0, 52, 44 })
                    layout.RowStyles.Add(height == 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, height));
                Controls.Add(layout);

                Label title = new Label();
                LabelStyle(title, "آياتي   |   تفريغ وتصدير محلي");
                title.Font = new Font("Segoe UI Semibold", 24);
                layout.Controls.Add(title, 0, 0);
                Label note = new Label();
                LabelStyle(note, "اختار تلاوة وسورتها، وراجع الآيات قبل التصدير. ملفاتك بتفضل على جهازك.");
                layout.Controls.Add(note, 0, 1);

                FlowLayoutPanel media = Bar(2);
                chooseAudio = AddButton(media, "اختار الصوت", delegate { PickMedia(true); });
                MediaLabel(media, audioInfo, "ملف الصوت أو الفيديو الأصلي");

                FlowLayoutPanel background = Bar(3);
                chooseBackground = AddButton(background, "اختار الخلفية", delegate { PickMedia(false); });
                // Clearing backgroundPath makes later render requests send null for it; the rows
                // stay valid because the background plays no part in transcription.
                resetBackground = AddButton(background, "بدون خلفية", delegate { backgroundPath = null; backgroundInfo.Text = "خلفية بلون ثابت"; });
                MediaLabel(background, backgroundInfo, "خلفية بلون ثابت");

                FlowLayoutPanel options = Bar(4);
                AddCombo(options, surah, 150, "السورة");
                AddCombo(options, edition, 253, "لغة الترجمة");
                AddCombo(options, aspect, 68, "اتجاه الفيديو");
                // The selected string, 9:16 or 16:9, is sent as-is as the aspect of a render or
                // subtitles request; index 0 makes 9:16 the default.
                aspect.Items.Add("9:16");
                aspect.Items.Add("16:9");
                aspect.SelectedIndex = 0;
                // Changing the surah discards the rows, since their timings belong to the previous
                // chapter. A reload, which restores the same surah, keeps them.
                surah.SelectedIndexChanged += delegate { if (!reloading) InvalidateRows(); RefreshControls(); };
                edition.SelectedIndexChanged += delegate { RefreshControls(); };
                transcribe = AddButton(options, "تفريغ", BeginTranscription);

                view.Dock = DockStyle.Fill;
                view.View = View.Details;
                view.FullRowSelect = true;
                view.GridLines = true;
                view.HeaderStyle = ColumnHeaderStyle.Nonclickable;
                view.BackColor = PanelColor;
                view.ForeColor = Color.WhiteSmoke;
                view.Columns.Add("الآية", 65);
                view.Columns.Add("البداية", 92);
                view.Columns.Add("النهاية", 92);
                view.Columns.Add("نص المصحف", 620);
                // Keeps the text column filling what the fixed columns leave, never narrower than
                // 250 pixels; for a 1000-pixel client width it becomes 725.
                view.Resize += delegate { view.Columns[3].Width = Math.Max(250, view.ClientSize.Width - 275); };
                layout.Controls.Add(view, 0, 5);

                FlowLayoutPanel actions = Bar(6);
                render = AddButton(actions, "تصدير فيديو MP4", delegate { Save(true, false); });
                arabicSrt = AddButton(actions, "SRT عربي", delegate { Save(false, true); });
                translationSrt = AddButton(actions, "SRT الترجمة المختارة", delegate { Save(false, false); });
                import = AddButton(actions, "استيراد ترجمة JSON", Import);
                cancel = AddButton(actions, "إلغاء العملية", Cancel);

                LabelStyle(status, "جاري قراءة المصحف والترجمات…");
                layout.Controls.Add(status, 0, 7);
                FormClosing += OnClosing;
                // The library is loaded only after the window is shown, so the handle exists when
                // worker output is posted back with BeginInvoke.
                Shown += delegate { LoadLibrary(); };
                if (check) {
                    ShowInTaskbar = false;
                    Opacity = 0;
                    // In check mode the timer closes the hidden window after 35 seconds if neither
                    // a library result nor a failure has closed it first.
                    checkTimeout = new Timer { Interval = 35000 };
                    checkTimeout.Tick += delegate { checkTimeout.Stop(); Close(); };
                    // Registered after the LoadLibrary handler, so if that launch already failed
                    // and closed the window, closing is set and the timer is not started.
                    Shown += delegate { if (!closing) checkTimeout.Start(); };
                }
                // Sets the initial enabled state: with no library yet, only the aspect combo and
                // the media buttons are usable.
                RefreshControls();
            }

            private static void LabelStyle(Label label, string title) {
                label.Text = title;
                label.Dock = DockStyle.Fill;
                label.TextAlign = ContentAlignment.MiddleLeft;
                label.AutoEllipsis = true;
                label.ForeColor = Color.WhiteSmoke;
                label.Padding = new Padding(4, 0, 4, 0);
            }

            private static void MediaLabel(FlowLayoutPanel panel, Label label, string title) {
                LabelStyle(label, title);
                label.Dock = DockStyle.None;
                label.Size = new Size(420, 33);
                label.Margin = new Padding(4, 3, 12, 3);
                panel.Controls.Add(label);
            }

            /// <summary>
            /// Adds a horizontal, non-wrapping strip to the given layout row and returns it, so
            /// buttons and labels can be appended in order.
            /// </summary>
            private FlowLayoutPanel Bar(int row) {
                FlowLayoutPanel panel = new FlowLayoutPanel {
                    Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false
                };
                layout.Controls.Add(panel, 0, row);
                return panel;
            }

            /// <summary>
            /// Wraps the handler so any parameterless method or delegate can serve as the click
            /// action; buttons appear in the order they are added.
            /// </summary>
            private static Button AddButton(FlowLayoutPanel panel, string title, Action handler) {
                Button button = new Button {
                    Text = title, AutoSize = true, MinimumSize = new Size(75, 35),
                    FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Background,
                    UseVisualStyleBackColor = false, Margin = new Padding(4, 4, 4, 3)
                };
                button.Click += delegate { handler(); };
                panel.Controls.Add(button);
                return button;
            }

            private static void AddCombo(FlowLayoutPanel panel, ComboBox combo, int width, string label) {
                Label caption = new Label { Text = label, AutoSize = true, Margin = new Padding(3, 11, 3, 0) };
                panel.Controls.Add(caption);
                combo.AccessibleName = label;
                combo.Width = width;
                // The drop-down list is at least 360 pixels wide, so long edition names stay
                // readable even when the closed combo is narrow; DropDownList allows only listed
                // values.
                combo.DropDownWidth = Math.Max(width, 360);
                combo.DropDownStyle = ComboBoxStyle.DropDownList;
                combo.Margin = new Padding(5, 6, 8, 0);
                panel.Controls.Add(combo);
            }

            /// <summary>
            /// Recomputes every enabled state from current, closing, libraryReady, complete, the
            /// chosen audio and the selections. It is called after each change to these, so the UI
            /// cannot start a second worker or export unchecked rows.
            /// </summary>
            private void RefreshControls() {
                bool idle = current == null && !closing;
                surah.Enabled = idle && libraryReady;
                edition.Enabled = idle && libraryReady;
                aspect.Enabled = idle;
                chooseAudio.Enabled = idle;
                chooseBackground.Enabled = idle;
                resetBackground.Enabled = idle;
                transcribe.Enabled = idle && libraryReady && audioPath != null && surah.SelectedIndex >= 0;
                import.Enabled = idle && libraryReady;
                // Exports need a complete transcription as well as an idle window; the Arabic SRT
                // and the video share one rule.
                render.Enabled = arabicSrt.Enabled = idle && complete;
                // Index 0 is the Arabic entry that LoadLibrary puts first, so the translation SRT
                // needs a translated edition to be selected.
                translationSrt.Enabled = idle && complete && edition.SelectedIndex > 0;
                // Cancel stays usable only while a worker runs and has not already been asked to
                // stop.
                cancel.Enabled = current != null && !current.Canceled && !closing;
            }

            /// <summary>
            /// Asks the worker for the surah and edition lists, then refills both combos, keeping
            /// the previous choices by Id. It is also reused after an import so new editions
            /// appear.
            /// </summary>
            private void LoadLibrary() {
                // Captured before the request, since the combos are cleared when the result
                // arrives.
                Choice oldSurah = surah.SelectedItem as Choice;
                Choice oldEdition = edition.SelectedItem as Choice;
                Work("libraries", new Dictionary<string, object>(), delegate(Dictionary<string, object> result) {
                    object[] surahs = Items(Get(result, "surahs"));
                    object[] editions = Items(Get(result, "editions"));
                    // Equals compares against a boxed true, so the engine counts as ready only
                    // when its ready entry holds a JSON boolean true.
                    bool ready = Equals(Get(Mapping(Get(result, "engine")), "ready"), true);
                    if (check) {
                        // Check mode records the summary only for 114 surahs, at least 77 editions
                        // and a ready engine, then closes in every case, which ends the Check
                        // call.
                        if (surahs.Length == 114 && editions.Length >= 77 && ready) {
                            CheckSummary = "MELRETRO_WINDOWS_READY 114 " + editions.Length.ToString(CultureInfo.InvariantCulture) + " TURBO";
                        }
                        Close(); return;
                    }
                    libraryReady = ready && surahs.Length == 114;
                    // With the wrong surah count the combos are left unfilled and libraryReady
                    // stays false, so transcription and import remain disabled.
                    if (surahs.Length != 114) { status.Text = "مكتبة المصحف مش كاملة. أعد فتح الإعداد للتحقق منها."; return; }
                    // BeginUpdate defers repainting while both lists are rebuilt; the finally
                    // clears reloading and resumes drawing even if an entry throws.
                    surah.BeginUpdate(); edition.BeginUpdate(); reloading = true;
                    try {
                        surah.Items.Clear(); edition.Items.Clear();
                        foreach (object value in surahs) { Dictionary<string, object> item = Mapping(value); surah.Items.Add(new Choice(Get(item, "id"), StringValue(item, "name"))); }
                        edition.Items.Add(new Choice("arabic", "العربية — نص المصحف"));
                        foreach (object value in editions) { Dictionary<string, object> item = Mapping(value); edition.Items.Add(new Choice(Get(item, "id"), StringValue(item, "language") + " · " + StringValue(item, "name"))); }
                        // On the first load no surah is preselected, so the user must pick one
                        // before transcribing. On later loads the old surah is found again by Id,
                        // and the reloading flag keeps that from wiping the rows.
                        if (oldSurah == null) surah.SelectedIndex = -1; else SelectChoice(surah, oldSurah.Id);
                        // The edition defaults to the Arabic entry; an old edition Id that no
                        // longer exists leaves no edition selected.
                        SelectChoice(edition, oldEdition == null ? "arabic" : oldEdition.Id);
                    } finally { reloading = false; surah.EndUpdate(); edition.EndUpdate(); }
                    status.Text = ready ? "جاهز · " + editions.Length + " إصدار ترجمة. اختار ملف الصوت والسورة." : "ملفات Turbo لسه مش جاهزة. شغّل الإعداد قبل التفريغ.";
                });
            }

            /// <summary>
            /// Selects the first item whose Id equals id by object.Equals, so a number and its
            /// string form do not match; with no match the selection is cleared.
            /// </summary>
            private static void SelectChoice(ComboBox combo, object id) {
                for (int index = 0; index < combo.Items.Count; index++) {
                    if (Equals(((Choice)combo.Items[index]).Id, id)) { combo.SelectedIndex = index; return; }
                }
                combo.SelectedIndex = -1;
            }

            /// <summary>
            /// Opens a file picker for the audio source or for the background; a network path is
            /// refused with a status message, and the previous choice is kept.
            /// </summary>
            private void PickMedia(bool isAudio) {
                if (current != null) return;
                using (OpenFileDialog picker = new OpenFileDialog()) {
                    picker.Filter = isAudio ? "الصوت أو الفيديو|*.mp3;*.wav;*.m4a;*.flac;*.ogg;*.opus;*.aac;*.mp4;*.mov;*.webm;*.mkv" : "صورة أو فيديو|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.mp4;*.mov;*.webm;*.mkv";
                    if (picker.ShowDialog(this) != DialogResult.OK) return;
                    if (!IsLocal(picker.FileName)) { status.Text = "اختار ملف من جهازك، مش من مسار شبكة."; return; }
                    if (isAudio) {
                        // A new audio file clears the rows, since their timings belong to the
                        // previous recording.
                        audioPath = picker.FileName; audioInfo.Text = Path.GetFileName(audioPath); InvalidateRows(); status.Text = "اختار السورة وابدأ التفريغ.";
                    } else {
                        backgroundPath = picker.FileName; backgroundInfo.Text = Path.GetFileName(backgroundPath);
                    }
                    RefreshControls();
                }
            }

            private void InvalidateRows() {
                rows = new object[0]; complete = false; view.Items.Clear();
            }

            /// <summary>
            /// Transcribes the chosen audio against the chosen surah; the old rows are cleared
            /// first so a failed run cannot leave them exportable.
            /// </summary>
            private void BeginTranscription() {
                Choice selected = surah.SelectedItem as Choice;
                if (current != null || selected == null || audioPath == null) return;
                InvalidateRows(); status.Text = "جاري التفريغ على جهازك…";
                Work("transcribe", new Dictionary<string, object> { { "audioPath", audioPath }, { "surah", selected.Id } }, delegate(Dictionary<string, object> result) {
                    rows = Items(Get(result, "rows"));
                    Dictionary<string, object> summary = Mapping(Get(result, "summary"));
                    // Export is allowed only when rows exist, needsReview is false and expected
                    // equals the row count. Both comparisons use object.Equals, so expected must
                    // deserialize as an int: 7 expected with 7 rows passes, but 6 rows does not.
                    complete = rows.Length > 0 && Equals(Get(summary, "needsReview"), false) && Equals(Get(summary, "expected"), rows.Length);
                    view.BeginUpdate();
                    try {
                        foreach (object value in rows) {
                            Dictionary<string, object> item = Mapping(value);
                            view.Items.Add(new ListViewItem(new[] { StringValue(item, "ayah"), DisplayTime(Get(item, "start")), DisplayTime(Get(item, "end")), StringValue(item, "text") }));
                        }
                    } finally { view.EndUpdate(); }
                    // Shows the matched and expected counts from the summary; the export warning
                    // is appended when complete is false.
                    status.Text = "تأكدت " + StringValue(summary, "matched") + " من " + StringValue(summary, "expected") + " آية";
                    if (!complete) status.Text += " · التصدير متوقف لحد ما الآيات تكتمل. راجع السورة والصوت وجرب تاني.";
                });
            }

            /// <summary>
            /// Formats seconds as hh:mm:ss.fff with the invariant culture, so 75.5 becomes
            /// 00:01:15.500; a missing value converts to 0 and shows 00:00:00.000.
            /// </summary>
            private static string DisplayTime(object value) {
                return TimeSpan.FromSeconds(Convert.ToDouble(value, CultureInfo.InvariantCulture)).ToString("hh\\:mm\\:ss\\.fff", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Exports the current rows: video selects a render request, otherwise a subtitles
            /// request is sent, and forceArabic ignores the chosen edition.
            /// </summary>
            private void Save(bool video, bool forceArabic) {
                if (current != null || !complete) return;
                Choice selected = edition.SelectedItem as Choice;
                // With forceArabic or no selected edition, the request uses the arabic id, which
                // also picks the Arabic default file name.
                object id = forceArabic || selected == null ? "arabic" : selected.Id;
                string extension = video ? "mp4" : "srt";
                using (SaveFileDialog picker = new SaveFileDialog {
                    Filter = extension.ToUpperInvariant() + "|*." + extension,
                    DefaultExt = extension,
                    AddExtension = true,
                    OverwritePrompt = false,
                    FileName = video ? "melretro.mp4" : Equals(id, "arabic") ? "melretro-ar.srt" : "melretro-translation.srt"
                }) {
                    if (picker.ShowDialog(this) != DialogResult.OK) return;
                    if (!IsLocal(picker.FileName)) { status.Text = "اختار مكان حفظ على جهازك، مش على شبكة."; return; }
                    // The overwrite prompt is off because existing files are refused outright,
                    // both the target and its sibling source JSON; for out.mp4 the sibling is
                    // out.source.json.
                    if (File.Exists(picker.FileName) || File.Exists(Path.ChangeExtension(picker.FileName, ".source.json"))) { status.Text = "الملف أو بيانات مصدره موجودين. اختار اسم جديد للحفظ."; return; }
                    status.Text = video ? "جاري تصدير الفيديو على جهازك…" : "جاري تجهيز ملف SRT…";
                    // backgroundPath may be null for a plain colour background; the rows go back
                    // exactly as received from the transcription.
                    Work(video ? "render" : "subtitles", new Dictionary<string, object> {
                        { "edition", id }, { "rows", rows }, { "audioPath", audioPath }, { "backgroundPath", backgroundPath },
                        { "aspect", aspect.SelectedItem }, { "destination", picker.FileName }
                    }, delegate(Dictionary<string, object> result) { status.Text = "تم الحفظ: " + Path.GetFileName(StringValue(result, "path")); });
                }
            }

            /// <summary>
            /// Lets the user pick one or more translation JSON files and hands all their paths to
            /// the worker in one import request.
            /// </summary>
            private void Import() {
                if (current != null) return;
                using (OpenFileDialog picker = new OpenFileDialog { Filter = "ملف ترجمة JSON|*.json", Multiselect = true }) {
                    if (picker.ShowDialog(this) != DialogResult.OK) return;
                    // One network path rejects the whole selection before anything is sent.
                    foreach (string path in picker.FileNames) if (!IsLocal(path)) { status.Text = "اختار ملف ترجمة من جهازك، مش من مسار شبكة."; return; }
                    status.Text = "جاري التحقق من ملفات الترجمة…";
                    Work("import", new Dictionary<string, object> { { "paths", picker.FileNames } }, delegate(Dictionary<string, object> result) {
                        StringBuilder message = new StringBuilder("اتضافت " + Items(Get(result, "added")).Length + " ترجمة.");
                        // Skipped and error entries are appended on their own lines while the
                        // message is under 1700 characters. The length is checked before each
                        // append, so the last entry can push it past that.
                        foreach (string key in new[] { "skipped", "errors" }) foreach (object item in Items(Get(result, key))) if (message.Length < 1700) message.AppendLine().Append(item);
                        MessageBox.Show(this, message.ToString(), "آياتي", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // Reloads the lists so new editions appear; this works inside the callback
                        // because Receive released the operation before calling it.
                        LoadLibrary();
                    });
                }
            }

            /// <summary>
            /// Runs one worker action: starts Python, writes input as a single UTF-8 JSON document
            /// on standard input and closes it, then reports each output line through Dispatch.
            /// onResult runs on the UI thread when a result message arrives.
            /// </summary>
            private void Work(string action, Dictionary<string, object> input, Action<Dictionary<string, object>> onResult) {
                // A call made while a worker runs or the window is closing is ignored, so callers
                // cannot count on their callback running.
                if (current != null || closing) return;
                // Python runs isolated (-I) and without writing bytecode (-B). The -c snippet pops
                // the script path from argv, puts its folder first on sys.path and runs it as
                // __main__, so the action and options reach the script as its own arguments.
                ProcessStartInfo info = new ProcessStartInfo {
                    FileName = python, WorkingDirectory = Path.GetDirectoryName(worker),
                    Arguments = Arguments("-I", "-B", "-c", "import os,runpy,sys; p=sys.argv.pop(1); sys.path.insert(0,os.path.dirname(p)); sys.argv[0]=p; runpy.run_path(p,run_name='__main__')",
                        worker, action, "--data", data, "--model", model, "--scratch", scratch, "--ffmpeg", ffmpeg, "--ffprobe", ffprobe),
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
                };
                // These variables are set to 1 in the child's environment only, keeping the
                // Hugging Face libraries offline and without telemetry.
                foreach (string variable in new[] { "HF_HUB_OFFLINE", "TRANSFORMERS_OFFLINE", "HF_HUB_DISABLE_TELEMETRY" }) info.EnvironmentVariables[variable] = "1";
                Child operation = new Child(new Process { StartInfo = info }, onResult);
                // current is set before the process starts so the controls lock at once; a failure
                // below unwinds this through Release.
                current = operation; RefreshControls();
                // If starting the child or writing the request fails, the child is killed and
                // released and the error shown; check mode also prints it and closes.
                try {
                    operation.Process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs args) { Dispatch(operation, args.Data); };
                    // Standard error is read and discarded so its pipe keeps draining while the
                    // child runs.
                    operation.Process.ErrorDataReceived += delegate { };
                    operation.Process.Start(); operation.Process.BeginOutputReadLine(); operation.Process.BeginErrorReadLine();
                    // Closing the stream signals end of input, so the child can read the whole
                    // request.
                    byte[] payload = Utf8.GetBytes(wire.Serialize(input)); Stream stream = operation.Process.StandardInput.BaseStream;
                    stream.Write(payload, 0, payload.Length); stream.Close();
                } catch (Exception error) { Stop(operation); Release(operation); status.Text = "تعذّر تشغيل المعالج المحلي: " + error.Message; if (check) { Console.Error.WriteLine(status.Text); Close(); } }
            }

            /// <summary>
            /// Runs on a reader thread. BeginInvoke queues the line for the UI thread, and the
            /// InvalidOperationException thrown once the window handle is gone is swallowed.
            /// </summary>
            private void Dispatch(Child operation, string line) {
                try { BeginInvoke((Action)delegate { Receive(operation, line); }); } catch (InvalidOperationException) { }
            }

            /// <summary>
            /// Handles one output line on the UI thread; a null line means the child's output has
            /// ended.
            /// </summary>
            private void Receive(Child operation, string line) {
                // Lines from a Child that is not current, such as one already released after its
                // result, are dropped.
                if (closing || current != operation) return;
                // When output ends without a result, the status says it was canceled, keeps an
                // error message already shown, or reports a silent stop.
                if (line == null) {
                    if (operation.Canceled) status.Text = "اتلغت العملية.";
                    else if (!operation.ReportedError) status.Text = "المعالج توقف من غير نتيجة. افتح الإعداد وتأكد من اكتمال الملفات.";
                    Release(operation);
                    if (check) { Console.Error.WriteLine(status.Text); Close(); }
                    return;
                }
                // After a cancel, pending lines are ignored; lines longer than the serializer
                // limit are dropped before parsing.
                if (operation.Canceled || line.Length > wire.MaxJsonLength) return;
                Dictionary<string, object> message;
                // A line that does not parse as a JSON object is skipped, so stray text from the
                // worker does not stop the operation.
                try { message = wire.Deserialize<Dictionary<string, object>>(line); } catch (ArgumentException) { return; } catch (InvalidOperationException) { return; }
                switch (StringValue(message, "type")) {
                    // Progress shows the percentage and message; unknown types fall through and
                    // are ignored.
                    case "progress": status.Text = StringValue(message, "progress") + "% · " + StringValue(message, "message"); break;
                    // ReportedError keeps the end-of-output branch from replacing this message.
                    case "error": operation.ReportedError = true; status.Text = StringValue(message, "message"); break;
                    case "result":
                        // Released before the callback so the callback may start another Work, as
                        // Import does through LoadLibrary; a callback that throws only changes the
                        // status.
                        Release(operation);
                        try { operation.OnResult(Mapping(Get(message, "data"))); } catch (Exception error) { status.Text = "النتيجة المحلية ما اتقرتش: " + error.Message; if (check) { Console.Error.WriteLine(status.Text); Close(); } }
                        RefreshControls(); break;
                }
            }

            /// <summary>
            /// Marks the operation canceled and kills it. Release waits for the end of its output,
            /// which Receive turns into the canceled status.
            /// </summary>
            private void Cancel() {
                if (current == null || current.Canceled) return;
                current.Canceled = true; status.Text = "جاري إلغاء العملية…"; RefreshControls(); Stop(current);
            }

            /// <summary>
            /// Kills the child and its whole process tree through taskkill /T /F. If taskkill
            /// cannot be started, only the Python process is killed, and errors are swallowed.
            /// </summary>
            private static void Stop(Child operation) {
                try {
                    if (operation.Process.HasExited) return;
                    ProcessStartInfo info = new ProcessStartInfo {
                        FileName = Path.Combine(Environment.SystemDirectory, "taskkill.exe"),
                        Arguments = "/PID " + operation.Process.Id.ToString(CultureInfo.InvariantCulture) + " /T /F",
                        UseShellExecute = false, CreateNoWindow = true
                    };
                    // The taskkill process is not waited for; only its handle is disposed.
                    using (Process.Start(info)) { }
                } catch (Exception) { try { if (!operation.Process.HasExited) operation.Process.Kill(); } catch (Exception) { } }
            }

            /// <summary>
            /// Clears current only if this is still the running operation, then disposes the
            /// process and refreshes the controls.
            /// </summary>
            private void Release(Child operation) {
                if (current == operation) current = null;
                operation.Process.Dispose();
                RefreshControls();
            }

            /// <summary>
            /// A user close during a live operation asks for confirmation, with No as the default,
            /// and declining cancels the close. Check mode and other close reasons skip the prompt.
            /// </summary>
            private void OnClosing(object sender, FormClosingEventArgs args) {
                if (!check && current != null && !current.Canceled && args.CloseReason == CloseReason.UserClosing && MessageBox.Show(this, "فيه عملية شغالة. تلغيها وتقفل آياتي؟", "آياتي", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) {
                    args.Cancel = true; return;
                }
                // From here the window is shutting down: the flag blocks new work and all later
                // output, and any running child is killed and released.
                closing = true;
                if (checkTimeout != null) { checkTimeout.Stop(); checkTimeout.Dispose(); }
                if (current != null) { Stop(current); Release(current); }
            }

            /// <summary>
            /// Accepts only paths on a non-network drive. UNC prefixes are refused outright, and so
            /// is a path whose root DriveInfo rejects, such as a relative path with an empty root.
            /// </summary>
            private static bool IsLocal(string path) {
                if (string.IsNullOrEmpty(path) || path.StartsWith("\\\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal)) return false;
                try { return new DriveInfo(Path.GetPathRoot(path)).DriveType != DriveType.Network; } catch (ArgumentException) { return false; }
            }

            /// <summary>
            /// Builds a Windows command line by quoting every argument. Backslashes stay literal
            /// except before a quote, where n of them become 2n+1, and trailing ones are doubled
            /// before the closing quote. So C:\dir\ becomes "C:\dir\\" and a"b becomes "a\"b".
            /// </summary>
            private static string Arguments(params string[] args) {
                StringBuilder builder = new StringBuilder();
                foreach (string arg in args) {
                    if (builder.Length != 0) builder.Append(' ');
                    builder.Append('"'); int slashes = 0;
                    foreach (char c in arg) {
                        if (c == '\\') { slashes++; continue; }
                        if (c == '"') builder.Append('\\', slashes + 1);
                        builder.Append('\\', slashes).Append(c); slashes = 0;
                    }
                    builder.Append('\\', slashes * 2).Append('"');
                }
                return builder.ToString();
            }

            /// <summary>
            /// These accessors tolerate missing or mistyped JSON: a non-object becomes an empty
            /// map, a missing key null, StringValue an empty string, and Items an empty array.
            /// </summary>
            private static Dictionary<string, object> Mapping(object value) {
                return value as Dictionary<string, object> ?? new Dictionary<string, object>();
            }

            private static object Get(Dictionary<string, object> map, string key) {
                object result; return map != null && map.TryGetValue(key, out result) ? result : null;
            }
            private static string StringValue(Dictionary<string, object> map, string key) { return Convert.ToString(Get(map, key), CultureInfo.InvariantCulture) ?? string.Empty; }
            /// <summary>
            /// The serializer may yield JSON arrays as lists, so Items copies any IList into an
            /// object array; an existing object array is returned as is.
            /// </summary>
            private static object[] Items(object value) { object[] array = value as object[]; if (array != null) return array; IList list = value as IList; if (list == null) return new object[0]; array = new object[list.Count]; list.CopyTo(array, 0); return array; }

            /// <summary>
            /// Per-launch state: the process, the callback for its result, and the flags Receive
            /// reads when output ends.
            /// </summary>
            private sealed class Child {
                internal readonly Process Process;
                internal readonly Action<Dictionary<string, object>> OnResult;
                internal bool Canceled;
                internal bool ReportedError;
                internal Child(Process process, Action<Dictionary<string, object>> onResult) { Process = process; OnResult = onResult; }
            }
            /// <summary>
            /// Combo item whose ToString supplies the shown text, while Id keeps the JSON value
            /// sent back to the worker.
            /// </summary>
            private sealed class Choice {
                internal readonly object Id; private readonly string label;
                internal Choice(object id, string label) { Id = id; this.label = label; }
                public override string ToString() { return label; }
            }
        }
    }
}
