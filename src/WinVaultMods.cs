/*
 * Two WinForms dialogs sit on top of SevenZipRunner and NativeArchiveCore. ExtractionProgressForm
 * builds its layout in the constructor. Once shown, it awaits the engine for one archive at a time
 * on the UI thread and retries with a prompted password when a result has warnings. At the end it
 * reports and closes with a DialogResult. The Cancel button, the loop and every engine call share
 * one CancellationTokenSource. VerificationReportForm gathers a seal check and file checksums when
 * it is built, then shows them read-only with buttons to open the notice link, copy the text or
 * close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ArchiveTools
{
    /// <summary>
    /// Multi-archive extraction progress dialog with cancel support.
    /// </summary>
    public class ExtractionProgressForm : Form
    {
        private Label lblHeader;
        private Label lblCurrent;
        private ProgressBar barCurrent;
        private Label lblOverall;
        private ProgressBar barOverall;
        private Button btnCancel;
        /// <summary>
        /// The Cancel handler, the loop's checks between archives and each engine call all share
        /// this source, so one Cancel click reaches all of them.
        /// </summary>
        private CancellationTokenSource cts;

        /// <summary>
        /// archivePaths must hold at least one entry, because the single-archive header reads
        /// element 0. An empty or null fixedDestination makes each archive use its own folder. mode
        /// is compared with strings 240, 242 and 250.
        /// </summary>
        public ExtractionProgressForm(SevenZipRunner engine, List<string> archivePaths, string mode, string fixedDestination, ThemePalette p)
        {
            cts = new CancellationTokenSource();
            FormStyler.Apply(this, p);
            StartPosition = FormStartPosition.CenterScreen;

            // modeName stays string 239 unless mode equals string 240 or string 242.
            string modeName = StringTable.GetString(239);
            if (mode == StringTable.GetString(240)) modeName = StringTable.GetString(241);
            else if (mode == StringTable.GetString(242)) modeName = StringTable.GetString(243);
            Text = StringTable.GetString(234) + modeName;
            bool multi = archivePaths.Count > 1;
            // With several archives the window is 55 pixels taller, which makes room for the
            // overall label and bar.
            ClientSize = new Size(490, multi ? 215 : 160);

            lblHeader = new Label
            {
                Text = multi ? string.Format(StringTable.GetString(244), modeName, archivePaths.Count) : string.Format(StringTable.GetString(245), modeName, Path.GetFileName(archivePaths[0])),
                Location = new Point(20, 16), Size = new Size(450, 24),
                Font = new Font(StringTable.GetString(131), 10.5F, FontStyle.Bold), ForeColor = p.Accent,
                AutoEllipsis = true
            };
            Controls.Add(lblHeader);

            lblCurrent = new Label { Text = StringTable.GetString(246), Location = new Point(20, 46), Size = new Size(450, 20), ForeColor = p.SubText, AutoEllipsis = true };
            Controls.Add(lblCurrent);

            barCurrent = new ProgressBar { Location = new Point(20, 72), Size = new Size(450, 18), Style = ProgressBarStyle.Continuous, Minimum = 0, Maximum = 100 };
            Controls.Add(barCurrent);

            // y is the Cancel button's top edge: 108 for one archive, or 160 so the button sits
            // below the overall bar.
            int y = 108;
            if (multi)
            {
                lblOverall = new Label { Text = string.Format(StringTable.GetString(247), archivePaths.Count), Location = new Point(20, 102), Size = new Size(450, 20), ForeColor = p.Muted };
                Controls.Add(lblOverall);
                // Each archive owns 100 units of the overall bar, matching the
                // currentIndex*100 + pct offset in the progress callback.
                barOverall = new ProgressBar { Location = new Point(20, 126), Size = new Size(450, 16), Style = ProgressBarStyle.Continuous, Minimum = 0, Maximum = archivePaths.Count * 100 };
                Controls.Add(barOverall);
                y = 160;
            }

            btnCancel = FormStyler.CreateButton(StringTable.GetString(134), 382, y, 88, 34, p.Hover, p.Danger);
            btnCancel.Click += delegate
            {
                // Disabling the button stops repeat clicks. The running engine call observes the
                // token, and the loop stops before starting the next archive.
                btnCancel.Enabled = false;
                lblCurrent.Text = StringTable.GetString(236);
                cts.Cancel();
            };
            Controls.Add(btnCancel);

            Shown += async delegate
            {
                // lastOutputPath keeps the output path of the last successful archive and is only
                // used to open the folder after a single-archive run in the mode from string 240.
                int succeeded = 0; List<string> errors = new List<string>(); string lastOutputPath = StringTable.GetString(27);
                for (int idx = 0; idx != archivePaths.Count; idx++)
                {
                    // Cancellation is checked only between archives; an archive already running is
                    // stopped through the token passed to the engine.
                    if (cts.IsCancellationRequested) break;
                    // currentIndex is a per-iteration copy, so each progress callback keeps the index
                    // of its own archive.
                    string archive = archivePaths[idx]; string fileName = Path.GetFileName(archive); int currentIndex = idx;
                    barCurrent.Value = 0; if (multi) lblOverall.Text = string.Format(StringTable.GetString(248), idx + 1, archivePaths.Count);
                    // Path.GetDirectoryName returns null for a root path, so the current directory
                    // is used as the fallback.
                    string destination = string.IsNullOrEmpty(fixedDestination) ? (Path.GetDirectoryName(archive) ?? Environment.CurrentDirectory) : fixedDestination;
                    // When the remaining name still ends with string 249, that extension is
                    // stripped as well, so only baseName is trimmed twice.
                    string baseName = Path.GetFileNameWithoutExtension(archive); if (baseName.EndsWith(StringTable.GetString(249), StringComparison.OrdinalIgnoreCase)) baseName = Path.GetFileNameWithoutExtension(baseName);
                    lblCurrent.Text = mode == StringTable.GetString(250) ? string.Format(StringTable.GetString(251), idx+1, archivePaths.Count, fileName, baseName) : string.Format(StringTable.GetString(252), idx+1, archivePaths.Count, fileName);
                    Action<int,string> progress = delegate(int pct,string msg)
                    {
                        // The form may already be closed when a late callback arrives, and
                        // BeginInvoke on a disposed form throws.
                        if (IsDisposed) return;
                        // Progress arrives off the UI thread, so updates are marshalled with
                        // BeginInvoke. Values outside 0..100 are dropped because ProgressBar.Value
                        // throws on them. Overall progress is currentIndex*100 + pct: with 3
                        // archives (Maximum 300), the second at 40% gives 140.
                        BeginInvoke((Action)delegate{ if(pct>=0&&pct<=100) { barCurrent.Value=pct; if(multi&&barOverall!=null){ barOverall.Value=Math.Min(barOverall.Maximum, currentIndex*100 + pct); } } });
                    };
                    // pwd is reset for every archive, so a password entered for one archive is
                    // never reused for the next.
                    string pwd = StringTable.GetString(27);
                    // This loop retries one archive: each pass ends in break, which moves to the
                    // next archive, or continue, which retries with a newly entered password.
                    while(true) {
                    // In the mode from string 242 archives are only tested. The break at the end
                    // of this block skips the extraction line. A tested archive is counted as
                    // succeeded and sets lastOutputPath in the same way as an extraction.
                    if (mode == StringTable.GetString(242)) { OperationResult testResult = await engine.TestAsync(archive, pwd, progress, cts.Token); if (testResult.HasWarnings) { using(PasswordPromptForm prompt=new PasswordPromptForm(StringTable.GetString(253), StringTable.GetString(254)+fileName+StringTable.GetString(255), p)){ prompt.StartPosition=FormStartPosition.CenterParent; if(prompt.ShowDialog(this)==DialogResult.OK) { pwd=prompt.EnteredPassword; continue; } errors.Add(fileName+StringTable.GetString(256)); break; } } if(!testResult.Cancelled){ if(testResult.Success){ succeeded++; lastOutputPath = testResult.OutputPath; } else errors.Add(fileName+StringTable.GetString(257)+testResult.Message); } break; }
                    // CreateSubfolder applies only in mode 240 and MergeIntoOne only in mode 250.
                    // The password from the last prompt, if any, is passed in.
                    var opts = new ExtractOptions { DestinationFolder = destination, CreateSubfolder = mode==StringTable.GetString(240), MergeIntoOne = mode==StringTable.GetString(250), AutoClose = false, Overwrite = OverwriteMode.Prompt, Password = pwd }; OperationResult result = await engine.ExtractAsync(archive, opts, null, progress, cts.Token);
                    // A result with warnings is treated as needing a password. OK retries the
                    // archive with the entered password, and any other answer records an error and
                    // moves on.
                    if (result.HasWarnings) { using(PasswordPromptForm prompt=new PasswordPromptForm(StringTable.GetString(253), StringTable.GetString(254)+fileName+StringTable.GetString(255), p)){ prompt.StartPosition=FormStartPosition.CenterParent; if(prompt.ShowDialog(this)==DialogResult.OK) { pwd=prompt.EnteredPassword; continue; } errors.Add(fileName+StringTable.GetString(256)); break; } }
                    // A cancelled result counts as neither success nor error.
                    if(!result.Cancelled){ if(result.Success){ succeeded++; lastOutputPath = result.OutputPath; } else errors.Add(fileName+StringTable.GetString(257)+result.Message); }
                    break; }
                }
                // After cancellation the dialog closes as Cancel straight away. No summary is
                // shown, even if some archives succeeded.
                if (cts.IsCancellationRequested) { DialogResult = DialogResult.Cancel; Close(); return; }
                // Both bars are forced to full, because the last callback may have reported less
                // than 100.
                barCurrent.Value=100; if(multi&&barOverall!=null) barOverall.Value=barOverall.Maximum;
                // The error list is joined with string 28 into one warning box, alongside the
                // success and error counts.
                if (errors.Count > 0) { MessageBox.Show(this, string.Format(StringTable.GetString(258), succeeded, errors.Count, string.Join(StringTable.GetString(28), errors.ToArray())), StringTable.GetString(259), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                else if (mode == StringTable.GetString(242)) { MessageBox.Show(this, string.Format(StringTable.GetString(260), succeeded), StringTable.GetString(261), MessageBoxButtons.OK, MessageBoxIcon.Information); }
                else { lblCurrent.Text = string.Format(StringTable.GetString(262), succeeded); if(!multi && mode == StringTable.GetString(240) && !string.IsNullOrEmpty(lastOutputPath) && Directory.Exists(lastOutputPath)) { try { System.Diagnostics.Process.Start(StringTable.GetString(237), StringTable.GetString(126) + lastOutputPath + StringTable.GetString(126)); } catch {} } await Task.Delay(350); }
                // Abort tells the caller that at least one archive failed, even though others may
                // have succeeded.
                DialogResult = errors.Count == 0 ? DialogResult.OK : DialogResult.Abort; Close();
            };
        }
    }

    /// <summary>Report dialog showing checksums of the bundled engines and the verification state of the executable.</summary>
    public class VerificationReportForm : Form
    {
        /// <summary>
        /// All values are read once here; the dialog never refreshes them while it is open.
        /// </summary>
        public VerificationReportForm(string engineLabel, ThemePalette p)
        {
            FormStyler.Apply(this, p);
            Text = StringTable.GetString(263);
            ClientSize = new Size(640, 440);

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string x64Path = Path.Combine(baseDir, StringTable.GetString(264));
            string arm64Path = Path.Combine(baseDir, StringTable.GetString(265));

            string engineHash = StringTable.GetString(212);
            // engineRc starts at -100, so a throwing VerifyExeSeal leaves the report unhealthy and
            // engineHash at its string 212 default.
            int engineRc = -100;
            try { engineRc = NativeArchiveCore.VerifyExeSeal(out engineHash); }
            catch { }

            string x64Hash = File.Exists(x64Path) ? HashFile(x64Path) : StringTable.GetString(266);
            string arm64Hash = File.Exists(arm64Path) ? HashFile(arm64Path) : StringTable.GetString(266);
            // The same notice text is shown in the hash box and passed to the shell by the first
            // button.
            string siteUrl = NativeArchiveCore.GetNoticeText(1);
            // Only a positive return code from VerifyExeSeal counts as healthy; zero and negative
            // codes show the danger colour.
            bool healthy = engineRc > 0;

            Label title = new Label { Text = StringTable.GetString(267), Location = new Point(22, 18), Size = new Size(596, 28), Font = new Font(StringTable.GetString(131), 13F, FontStyle.Bold), ForeColor = p.Accent };
            Controls.Add(title);

            Label health = new Label
            {
                Text = healthy ? StringTable.GetString(268) : StringTable.GetString(269),
                Location = new Point(22, 52), Size = new Size(596, 24),
                Font = new Font(StringTable.GetString(131), 9.5F, FontStyle.Bold), ForeColor = healthy ? p.Success : p.Danger
            };
            Controls.Add(health);

            Label verify = new Label
            {
                Text = StringTable.GetString(270) + StringTable.GetString(271) + StringTable.GetString(272) + engineLabel,
                Location = new Point(22, 82), Size = new Size(596, 56), ForeColor = p.SubText
            };
            Controls.Add(verify);

            TextBox txtHashes = new TextBox
            {
                Location = new Point(22, 146), Size = new Size(596, 204), Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, BackColor = p.Field, ForeColor = p.Text,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font(StringTable.GetString(206), 8.75F),
                Text =
                    StringTable.GetString(273) + siteUrl + StringTable.GetString(274) +
                    StringTable.GetString(275) + engineHash + StringTable.GetString(274) +
                    StringTable.GetString(276) + x64Hash + StringTable.GetString(274) +
                    StringTable.GetString(277) + arm64Hash
            };
            Controls.Add(txtHashes);

            Button btnOfficial = FormStyler.CreateButton(StringTable.GetString(278), 22, 372, 300, 38, p.Accent, Color.FromArgb(18, 22, 32));
            btnOfficial.Click += delegate
            {
                // Shell execute hands the notice text to the system's default handler; any failure
                // to start it is ignored.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = siteUrl, UseShellExecute = true }); }
                catch { }
            };
            Controls.Add(btnOfficial);

            Button btnCopy = FormStyler.CreateButton(StringTable.GetString(279), 336, 372, 145, 38, p.SurfaceAlt, p.Text);
            btnCopy.Click += delegate
            {
                // Clipboard errors are swallowed, so a failed copy leaves the dialog open with no
                // message.
                try { Clipboard.SetText(txtHashes.Text); }
                catch { }
            };
            Controls.Add(btnCopy);

            Button btnClose = FormStyler.CreateButton(StringTable.GetString(211), 495, 372, 123, 38, p.Surface, p.Text);
            btnClose.Click += delegate { Close(); };
            Controls.Add(btnClose);
            // Setting CancelButton lets Escape close the dialog in the same way as the Close
            // button.
            CancelButton = btnClose;
        }

        /// <summary>
        /// A missing file never reaches here, because callers check File.Exists first. A hashing
        /// failure returns string 212, the same text used for a failed seal check.
        /// </summary>
        private static string HashFile(string path)
        {
            try { return NativeArchiveCore.ComputeSha256(path); }
            catch { return StringTable.GetString(212); }
        }
    }
}
