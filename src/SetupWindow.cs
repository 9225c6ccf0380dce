/*
 * Runs install.Prepare on a worker thread once the window is shown, passing it a progress callback
 * and a cancellation token. The stop button and any close attempt only request cancellation. The
 * window closes itself when Prepare returns or throws: OK on success, Cancel on cancellation or
 * error, with the error message shown first.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Melretro.Release {
    internal sealed class SetupWindow : Form {
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        readonly Label status = new Label();
        readonly ProgressBar progress = new ProgressBar();
        /// <summary>
        /// Set on the UI thread once Prepare ends. It lets FormClosing allow the close and makes
        /// UpdateStatus drop late reports.
        /// </summary>
        bool finished;
        internal SetupWindow(Install install) {
            Text = "آياتي — تجهيز نسخة ويندوز"; Width = 640; Height = 208; StartPosition = FormStartPosition.CenterScreen; RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(16) };
            Controls.Add(root); status.Text = "بجهّز الملفات المطلوبة…"; status.Dock = DockStyle.Fill; status.TextAlign = ContentAlignment.MiddleRight;
            Button stopButton = new Button { Text = "إيقاف مؤقت", Width = 110, Height = 32 }; stopButton.Click += delegate { stop.Cancel(); stopButton.Enabled = false; status.Text = "جاري الإيقاف…"; };
            progress.Dock = DockStyle.Top; progress.Style = ProgressBarStyle.Marquee;
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            root.Controls.Add(status, 0, 0); root.Controls.Add(progress, 0, 1); root.Controls.Add(stopButton, 0, 2);
            // Until the work ends, a close is refused and turned into a cancel request, so the
            // window stays open until Prepare actually returns.
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (!finished) { stop.Cancel(); e.Cancel = true; } };
            Shown += async delegate {
                try { await Task.Run(delegate { install.Prepare(UpdateStatus, stop.Token); }); finished = true; DialogResult = DialogResult.OK; Close(); }
                catch (OperationCanceledException) { finished = true; DialogResult = DialogResult.Cancel; Close(); }
                catch (Exception exception) { finished = true; DialogResult = DialogResult.Cancel; MessageBox.Show(this, exception.Message, "آياتي — تعذّر التجهيز", MessageBoxButtons.OK, MessageBoxIcon.Error); Close(); }
            };
            FormClosed += delegate { stop.Dispose(); };
        }
        /// <summary>
        /// Called from the worker thread. BeginInvoke posts the update to the UI thread without
        /// blocking Prepare.
        /// </summary>
        void UpdateStatus(string message, int percent) { BeginInvoke(new Action(delegate {
            if (!finished && !stop.IsCancellationRequested) {
                status.Text = message;
                // A negative percent means unknown progress and shows the marquee. A value of 140
                // is shown as 100.
                progress.Style = percent < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
                if (percent >= 0) progress.Value = Math.Min(100, percent);
            }
        })); }
    }
}
