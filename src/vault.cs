/*
 * Wraps a native library's hashing, seal-check, path-guard, name-sanitizing and notice exports
 * behind managed methods, and builds three themed WinForms dialogs that collect a password,
 * extraction settings and archive-creation settings. Each native call fills a StringBuilder sized
 * by the caller and returns an integer code. The wrappers turn that code into a string, a null, a
 * bool or an exception, and -100 always becomes an UnauthorizedAccessException carrying notice
 * kind 3. FormStyler gives every dialog the same palette colours, font and fixed frame. The
 * extraction and builder dialogs publish an options object that is set only when the user
 * confirms, so callers should read it after ShowDialog returns OK.
 */
using System;
using System.IO;
using System.Drawing;
using System.Text;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Runtime.InteropServices;
namespace ArchiveTools
{
    /// <summary>
    /// Each method sizes its own buffer, calls one export and interprets the integer result, so the
    /// wrappers share no state between calls.
    /// </summary>
    public static class NativeArchiveCore
    {
        /// <summary>
        /// Every import resolves against this one library name. If the library cannot be loaded,
        /// the failure surfaces as an exception from each wrapper except GetNoticeText, which
        /// catches it.
        /// </summary>
        private const string NativeCore = "WinVaultCore.dll";
        /// <summary>
        /// CharSet.Unicode marshals strings and StringBuilder buffers as UTF-16, so each cap
        /// argument counts characters, not bytes.
        /// </summary>
        [DllImport(NativeCore, EntryPoint = "WvCore01_HashFileSha256", CharSet = CharSet.Unicode)]
        private static extern int WvCore01_HashFileSha256(string path, StringBuilder outHex, uint cap);
        [DllImport(NativeCore, EntryPoint = "WvCore02_VerifySeal", CharSet = CharSet.Unicode)]
        private static extern int WvCore02_VerifySeal(string exePath, StringBuilder outHex, uint cap);
        [DllImport(NativeCore, EntryPoint = "WvCore03_GuardExtractPath", CharSet = CharSet.Unicode)]
        private static extern int WvCore03_GuardExtractPath(string rootDir, string rawEntry, StringBuilder outDest, uint cap);
        [DllImport(NativeCore, EntryPoint = "WvCore04_SanitizeStem", CharSet = CharSet.Unicode)]
        private static extern int WvCore04_SanitizeStem(string path, int isDir, int stripTar, StringBuilder outStem, uint cap);
        [DllImport(NativeCore, EntryPoint = "WvCore05_GetNotice", CharSet = CharSet.Unicode)]
        private static extern int WvCore05_GetNotice(uint kind, StringBuilder outBuf, uint cap);
        [DllImport(NativeCore, EntryPoint = "WvCore06_IsWritableFormat", CharSet = CharSet.Unicode)]
        private static extern int WvCore06_IsWritableFormat(string path);

        /// <summary>
        /// The native call returns the number of characters it wrote. A SHA-256 digest in hex is
        /// exactly 64 characters, so any other result, including a negative error code, becomes an
        /// IOException with that code embedded in its message.
        /// </summary>
        public static string ComputeSha256(string filePath)
        {
            var sb = new StringBuilder(128);
            // The 128-character buffer leaves room beyond the 64 characters a valid digest needs.
            int r = WvCore01_HashFileSha256(filePath, sb, 128u);
            if (r != 64)
                throw new IOException(StringTable.GetString(128) + r + StringTable.GetString(63));
            return sb.ToString();
        }

        /// <summary>
        /// The native return code is passed back unchanged, and the buffer is copied to exeHash
        /// even when the call fails. Callers must judge success from the returned value alone.
        /// </summary>
        public static int VerifyExeSeal(out string exeHash)
        {
            // Assembly.Location is an empty string when the assembly was loaded without a file
            // path. That case triggers the fallback to a string-table file name under the
            // application base directory.
            string exePath = typeof(NativeArchiveCore).Assembly.Location;
            if (string.IsNullOrEmpty(exePath))
                exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.GetString(129));
            var sb = new StringBuilder(128);
            int r = WvCore02_VerifySeal(exePath, sb, 128u);
            exeHash = sb.ToString();
            return r;
        }

        public static string ResolveSafeEntryPath(string rootDir, string rawEntry)
        {
            var sb = new StringBuilder(2048);
            // -100 is a refusal and throws. Zero or a negative value means there is no usable
            // destination and yields null. A positive value means the buffer holds the resolved
            // destination path.
            int r = WvCore03_GuardExtractPath(rootDir, rawEntry, sb, 2048u);
            if (r == -100) throw new UnauthorizedAccessException(GetNoticeText(3u));
            // This path returns null rather than throwing, so callers must check the result before
            // using it as a path.
            if (r <= 0) return null;
            return sb.ToString();
        }

        /// <summary>
        /// Only -100 is treated as an error here. Any other result returns whatever the buffer
        /// holds, and the two flags are passed to the native side as 1 or 0.
        /// </summary>
        public static string SanitizeArchiveStem(string archivePath, bool isDir, bool stripTar)
        {
            var sb = new StringBuilder(512);
            int r = WvCore04_SanitizeStem(archivePath, isDir ? 1 : 0, stripTar ? 1 : 0, sb, 512u);
            if (r == -100) throw new UnauthorizedAccessException(GetNoticeText(3u));
            return sb.ToString();
        }

        /// <summary>
        /// A result of 1 gives true and -100 throws. Every other value, including other error
        /// codes, gives false.
        /// </summary>
        public static bool IsWritableFormat(string path)
        {
            int r = WvCore06_IsWritableFormat(path);
            if (r == -100) throw new UnauthorizedAccessException(GetNoticeText(3u));
            return r == 1;
        }

        /// <summary>
        /// The other wrappers call this to build their refusal message. The native return value is
        /// ignored, and any exception from loading or calling the library yields a string-table
        /// fallback, so building an error message cannot throw a second error from this call.
        /// </summary>
        public static string GetNoticeText(uint kind)
        {
            var sb = new StringBuilder(512);
            try { WvCore05_GetNotice(kind, sb, 512u); }
            catch { return StringTable.GetString(130); }
            return sb.ToString();
        }
    }
    /// <summary>
    /// Shared styling helpers. Each call creates its own Font instance, so controls never share one
    /// font object.
    /// </summary>
    public static class FormStyler
    {
        /// <summary>
        /// A fixed frame with maximize and minimize turned off keeps each dialog at the absolute
        /// pixel layout its constructor sets up.
        /// </summary>
        public static void Apply(Form form, ThemePalette p)
        {
            form.BackColor = p.Background;
            form.ForeColor = p.Text;
            form.Font = new Font(StringTable.GetString(131), 9.5f);
            form.StartPosition = FormStartPosition.CenterParent;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
        }

        /// <summary>
        /// The border width is set to zero, so the background colour alone marks the button. The x,
        /// y, w and h values are client pixels in the parent.
        /// </summary>
        public static Button CreateButton(string text, int x, int y, int w, int h, Color bg, Color fg)
        {
            var b = new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, h),
                BackColor = bg,
                ForeColor = fg,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(StringTable.GetString(131), 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        /// <summary>
        /// Height is fixed at 26 pixels; each caller varies only the position and width.
        /// </summary>
        public static TextBox CreateTextBox(int x, int y, int w, ThemePalette p)
        {
            return new TextBox
            {
                Location = new Point(x, y),
                Size = new Size(w, 26),
                BackColor = p.Field,
                ForeColor = p.Text,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font(StringTable.GetString(131), 9.5f)
            };
        }

        /// <summary>
        /// DropDownList blocks typed text, so once an index is set, SelectedIndex can only point at
        /// one of the added items.
        /// </summary>
        public static ComboBox CreateComboBox(int x, int y, int w, ThemePalette p)
        {
            return new ComboBox
            {
                Location = new Point(x, y),
                Size = new Size(w, 26),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = p.Field,
                ForeColor = p.Text,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(StringTable.GetString(131), 9.5f)
            };
        }
    }
    /// <summary>
    /// EnteredPassword reads the text box live, so it holds whatever was typed whichever button
    /// closed the dialog. Callers should check for OK before using it.
    /// </summary>
    public class PasswordPromptForm : Form
    {
        private TextBox txtPass;
        private CheckBox chkShow;

        public string EnteredPassword { get { return txtPass.Text; } }

        public PasswordPromptForm(string title, string prompt, ThemePalette p)
        {
            FormStyler.Apply(this, p);
            this.Text = title;
            this.ClientSize = new Size(400, 175);

            var lblPrompt = new Label
            {
                Text = prompt,
                Location = new Point(20, 18),
                Size = new Size(360, 38),
                ForeColor = p.SubText
            };
            this.Controls.Add(lblPrompt);

            txtPass = FormStyler.CreateTextBox(20, 62, 360, p);
            txtPass.UseSystemPasswordChar = true;
            this.Controls.Add(txtPass);

            chkShow = new CheckBox
            {
                Text = StringTable.GetString(132),
                Location = new Point(20, 94),
                AutoSize = true,
                ForeColor = p.SubText
            };
            // The text is unmasked while the box is checked and masked again when it is cleared.
            chkShow.CheckedChanged += delegate
            {
                txtPass.UseSystemPasswordChar = !chkShow.Checked;
            };
            this.Controls.Add(chkShow);

            var btnOK = FormStyler.CreateButton(StringTable.GetString(133), 200, 126, 86, 34, p.Accent, Color.FromArgb(20, 20, 32));
            // Setting DialogResult on a button lets WinForms close the modal form with that result
            // without any Click handler.
            btnOK.DialogResult = DialogResult.OK;

            var btnCancel = FormStyler.CreateButton(StringTable.GetString(134), 294, 126, 86, 34, p.Hover, p.Text);
            btnCancel.DialogResult = DialogResult.Cancel;

            this.Controls.Add(btnOK);
            this.Controls.Add(btnCancel);

            // AcceptButton and CancelButton map the Enter and Escape keys onto these two buttons.
            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;
        }
    }
    /// <summary>
    /// Options stays null unless the OK handler runs, so a cancelled or closed dialog leaves it
    /// null.
    /// </summary>
    public class ExtractOptionsForm : Form
    {
        private TextBox txtDest;
        private TextBox txtPass;
        private CheckBox chkSmart;
        private CheckBox chkSubfolder;
        private CheckBox chkOpen;
        private ComboBox cmbOverwrite;

        public ExtractOptions Options { get; private set; }

        public ExtractOptionsForm(string archivePath, int selectedCount, string existingPassword, ThemePalette p)
        {
            FormStyler.Apply(this, p);
            // A positive selectedCount picks a title formatted with that count; zero or less picks
            // the whole-archive title.
            this.Text = selectedCount > 0 ? String.Format(StringTable.GetString(135), selectedCount) : StringTable.GetString(136);
            this.ClientSize = new Size(520, 315);

            // GetDirectoryName returns null for a root path or a null input. In that case the
            // Desktop folder becomes the default destination.
            var defaultDir = Path.GetDirectoryName(archivePath) ?? Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            var lblArchive = new Label
            {
                Text = StringTable.GetString(137) + Path.GetFileName(archivePath),
                Location = new Point(20, 14),
                Size = new Size(480, 22),
                ForeColor = p.Accent,
                Font = new Font(StringTable.GetString(131), 9.5f, FontStyle.Bold)
            };
            this.Controls.Add(lblArchive);

            var lblDest = new Label
            {
                Text = StringTable.GetString(138),
                Location = new Point(20, 44),
                AutoSize = true,
                ForeColor = p.SubText
            };
            this.Controls.Add(lblDest);

            txtDest = FormStyler.CreateTextBox(20, 66, 392, p);
            txtDest.Text = defaultDir;
            this.Controls.Add(txtDest);

            var btnBrowse = FormStyler.CreateButton(StringTable.GetString(139), 420, 65, 80, 28, p.Hover, p.Text);
            btnBrowse.Click += delegate
            {
                using (var fbd = new FolderBrowserDialog())
                {
                    // The folder browser opens at the typed folder only if that folder exists;
                    // otherwise it opens at defaultDir.
                    fbd.SelectedPath = Directory.Exists(txtDest.Text) ? txtDest.Text : defaultDir;
                    fbd.Description = StringTable.GetString(140);
                    if (fbd.ShowDialog(this) == DialogResult.OK)
                        txtDest.Text = fbd.SelectedPath;
                }
            };
            this.Controls.Add(btnBrowse);

            chkSmart = new CheckBox
            {
                Text = StringTable.GetString(141),
                Location = new Point(20, 104),
                AutoSize = true,
                Checked = selectedCount == 0,
                ForeColor = p.Text
            };
            this.Controls.Add(chkSmart);

            chkSubfolder = new CheckBox
            {
                Text = StringTable.GetString(142),
                Location = new Point(20, 130),
                AutoSize = true,
                Checked = false,
                ForeColor = p.Text
            };
            // Checking this box clears chkSmart. Checking chkSmart afterwards does not clear this
            // one.
            chkSubfolder.CheckedChanged += delegate
            {
                if (chkSubfolder.Checked) chkSmart.Checked = false;
            };
            this.Controls.Add(chkSubfolder);

            chkOpen = new CheckBox
            {
                Text = StringTable.GetString(143),
                Location = new Point(20, 156),
                AutoSize = true,
                Checked = true,
                ForeColor = p.Text
            };
            this.Controls.Add(chkOpen);

            var lblOver = new Label
            {
                Text = StringTable.GetString(144),
                Location = new Point(20, 192),
                AutoSize = true,
                ForeColor = p.SubText
            };
            this.Controls.Add(lblOver);

            cmbOverwrite = FormStyler.CreateComboBox(130, 189, 175, p);
            cmbOverwrite.Items.AddRange(new object[] { StringTable.GetString(145), StringTable.GetString(146), StringTable.GetString(147) });
            // Index 0 is the default and maps to OverwriteMode.Prompt in the OK handler.
            cmbOverwrite.SelectedIndex = 0;
            this.Controls.Add(cmbOverwrite);

            var lblPass = new Label
            {
                Text = StringTable.GetString(148),
                Location = new Point(20, 226),
                AutoSize = true,
                ForeColor = p.SubText
            };
            this.Controls.Add(lblPass);

            txtPass = FormStyler.CreateTextBox(130, 223, 250, p);
            txtPass.UseSystemPasswordChar = true;
            // Pre-fills a password the caller already has. When none is passed, a string-table
            // default is used instead.
            txtPass.Text = existingPassword ?? StringTable.GetString(27);
            this.Controls.Add(txtPass);

            var btnOK = FormStyler.CreateButton(StringTable.GetString(149), 300, 266, 112, 34, p.Success, Color.FromArgb(18, 22, 28));
            // Builds Options from the current control values. The combo maps index 0 to Prompt, 1
            // to Replace and 2 to Skip, and Prompt also covers any other index. chkSmart feeds
            // CreateSubfolder and chkSubfolder feeds MergeIntoOne.
            btnOK.Click += delegate
            {
                OverwriteMode ow = OverwriteMode.Prompt;
                if (cmbOverwrite.SelectedIndex == 1) ow = OverwriteMode.Replace;
                else if (cmbOverwrite.SelectedIndex == 2) ow = OverwriteMode.Skip;
                Options = new ExtractOptions
                {
                    DestinationFolder = txtDest.Text.Trim(),
                    CreateSubfolder = chkSmart.Checked,
                    MergeIntoOne = chkSubfolder.Checked,
                    AutoClose = chkOpen.Checked,
                    Overwrite = ow,
                    Password = txtPass.Text
                };
                // This button has no DialogResult property, so the handler sets the result and
                // closes the form itself. Enter reaches this handler too through AcceptButton, so
                // Options is filled on that path as well.
                DialogResult = DialogResult.OK;
                Close();
            };
            this.Controls.Add(btnOK);

            var btnCancel = FormStyler.CreateButton(StringTable.GetString(134), 420, 266, 80, 34, p.Hover, p.Text);
            btnCancel.DialogResult = DialogResult.Cancel;
            this.Controls.Add(btnCancel);

            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;
        }
    }
    /// <summary>
    /// In convert mode the source list and its buttons are left out and the form is shorter. yPos
    /// accumulates the vertical offsets, so the remaining rows move up to fill the space. Options
    /// is set only when the create handler passes its checks.
    /// </summary>
    public class ArchiveBuilderForm : Form
    {
        private ListBox lstSources;
        private TextBox txtOutput;
        private ComboBox cmbFormat;
        private ComboBox cmbLevel;
        private ComboBox cmbSplit;
        private TextBox txtPass;
        private CheckBox chkEncryptNames;

        private bool convertMode;

        public List<string> Sources { get; private set; }
        public CompressOptions Options { get; private set; }

        public ArchiveBuilderForm(List<string> initialSources, string suggestedOutput, bool isConvertMode, bool hasSevenZip, ThemePalette p)
        {
            convertMode = isConvertMode;
            // Sources is a separate list filled from initialSources, so adding or removing entries
            // here leaves the caller's list unchanged.
            Sources = new List<string>();
            if (initialSources != null) Sources.AddRange(initialSources);

            FormStyler.Apply(this, p);
            this.Text = isConvertMode ? StringTable.GetString(150) : StringTable.GetString(151);
            this.ClientSize = new Size(560, isConvertMode ? 310 : 455);

            int yPos = 16;

            if (!isConvertMode)
            {
                var lblSrc = new Label
                {
                    Text = StringTable.GetString(152),
                    Location = new Point(20, yPos),
                    AutoSize = true,
                    ForeColor = p.SubText
                };
                this.Controls.Add(lblSrc);
                yPos += 22;

                lstSources = new ListBox
                {
                    Location = new Point(20, yPos),
                    Size = new Size(415, 112),
                    BackColor = p.Field,
                    ForeColor = p.Text,
                    BorderStyle = BorderStyle.FixedSingle
                };
                foreach (var src in Sources) lstSources.Items.Add(src);
                this.Controls.Add(lstSources);

                var btnAddFile = FormStyler.CreateButton(StringTable.GetString(153), 444, yPos, 96, 32, p.Hover, p.Text);
                btnAddFile.Click += delegate
                {
                    using (var ofd = new OpenFileDialog { Multiselect = true, Title = "Select files to archive" })
                    {
                        if (ofd.ShowDialog(this) == DialogResult.OK)
                        {
                            // Each chosen file goes through AddSource, which skips duplicates.
                            foreach (var f in ofd.FileNames) AddSource(f);
                        }
                    }
                };
                this.Controls.Add(btnAddFile);

                var btnAddFolder = FormStyler.CreateButton(StringTable.GetString(154), 444, yPos + 39, 96, 32, p.Hover, p.Text);
                btnAddFolder.Click += delegate
                {
                    using (var fbd = new FolderBrowserDialog { Description = "Select folder to archive" })
                    {
                        if (fbd.ShowDialog(this) == DialogResult.OK)
                        {
                            AddSource(fbd.SelectedPath);
                        }
                    }
                };
                this.Controls.Add(btnAddFolder);

                var btnRemove = FormStyler.CreateButton(StringTable.GetString(155), 444, yPos + 78, 96, 32, p.Hover, p.Danger);
                btnRemove.Click += delegate
                {
                    if (lstSources.SelectedIndex >= 0)
                    {
                        // The item is removed from Sources before the ListBox because removing the
                        // ListBox item changes SelectedIndex. The two lists stay index-aligned
                        // only while every change goes through AddSource and this handler.
                        Sources.RemoveAt(lstSources.SelectedIndex);
                        lstSources.Items.RemoveAt(lstSources.SelectedIndex);
                    }
                };
                this.Controls.Add(btnRemove);

                // Advances past the source list and its three buttons, so the output row starts
                // below them.
                yPos += 126;
            }

            var lblOut = new Label
            {
                Text = StringTable.GetString(156),
                Location = new Point(20, yPos),
                AutoSize = true,
                ForeColor = p.SubText
            };
            this.Controls.Add(lblOut);
            yPos += 22;

            txtOutput = FormStyler.CreateTextBox(20, yPos, 424, p);
            // With no suggested path, the default is a string-table file name on the Desktop.
            txtOutput.Text = suggestedOutput ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), StringTable.GetString(157));
            this.Controls.Add(txtOutput);

            var btnSaveAs = FormStyler.CreateButton(StringTable.GetString(158), 452, yPos - 1, 88, 28, p.Hover, p.Text);
            btnSaveAs.Click += delegate
            {
                using (var sfd = new SaveFileDialog())
                {
                    sfd.Filter = hasSevenZip ? StringTable.GetString(159) : StringTable.GetString(160);
                    sfd.FileName = Path.GetFileName(txtOutput.Text);
                    // GetDirectoryName can return null or empty for a bare file name, so
                    // InitialDirectory is set only when it names an existing folder.
                    string currentDir = Path.GetDirectoryName(txtOutput.Text);
                    if (!string.IsNullOrEmpty(currentDir) && Directory.Exists(currentDir))
                        sfd.InitialDirectory = currentDir;

                    if (sfd.ShowDialog(this) == DialogResult.OK)
                    {
                        txtOutput.Text = sfd.FileName;
                        // After a new file is chosen, the format combo is moved to match its
                        // extension.
                        SyncFormatFromOutputPath();
                    }
                }
            };
            this.Controls.Add(btnSaveAs);
            yPos += 40;

            var lblFmt = new Label
            {
                Text = StringTable.GetString(161),
                Location = new Point(20, yPos + 3),
                AutoSize = true,
                ForeColor = p.SubText
            };
            this.Controls.Add(lblFmt);

            cmbFormat = FormStyler.CreateComboBox(95, yPos, 130, p);
            // The first format is always present. The other two are added only when hasSevenZip is
            // true, so only the first entry is always at the same index.
            cmbFormat.Items.Add(StringTable.GetString(71));
            if (hasSevenZip)
            {
                cmbFormat.Items.Add(StringTable.GetString(81));
                cmbFormat.Items.Add(StringTable.GetString(162));
            }
            cmbFormat.SelectedIndex = 0;
            // This handler is attached before SyncFormatFromOutputPath runs below. A match found
            // at construction therefore also rewrites the extension and updates chkEncryptNames.
            cmbFormat.SelectedIndexChanged += delegate { UpdateOutputExtension(); };
            this.Controls.Add(cmbFormat);

            var lblLvl = new Label
            {
                Text = StringTable.GetString(163),
                Location = new Point(248, yPos + 3),
                AutoSize = true,
                ForeColor = p.SubText
            };
            this.Controls.Add(lblLvl);

            cmbLevel = FormStyler.CreateComboBox(345, yPos, 195, p);
            cmbLevel.Items.AddRange(new object[] { StringTable.GetString(164), StringTable.GetString(165), StringTable.GetString(166), StringTable.GetString(167), StringTable.GetString(168), StringTable.GetString(169) });
            // Index 3 selects level 5 from the levels table in the create handler.
            cmbLevel.SelectedIndex = 3;
            this.Controls.Add(cmbLevel);

            yPos += 38;

            var lblSplit = new Label
            {
                Text = StringTable.GetString(170),
                Location = new Point(20, yPos + 3),
                AutoSize = true,
                ForeColor = p.SubText
            };
            this.Controls.Add(lblSplit);

            cmbSplit = FormStyler.CreateComboBox(115, yPos, 180, p);
            cmbSplit.Items.AddRange(new object[] { StringTable.GetString(171), StringTable.GetString(172), StringTable.GetString(173), StringTable.GetString(174), StringTable.GetString(175) });
            cmbSplit.SelectedIndex = 0;
            // Volume splitting, the password box and name encryption are all created disabled when
            // hasSevenZip is false.
            cmbSplit.Enabled = hasSevenZip;
            this.Controls.Add(cmbSplit);

            yPos += 38;

            var lblPass = new Label
            {
                Text = StringTable.GetString(176),
                Location = new Point(20, yPos + 3),
                AutoSize = true,
                ForeColor = p.SubText
            };
            this.Controls.Add(lblPass);

            txtPass = FormStyler.CreateTextBox(215, yPos, 325, p);
            txtPass.UseSystemPasswordChar = true;
            txtPass.Enabled = hasSevenZip;
            this.Controls.Add(txtPass);

            yPos += 32;

            chkEncryptNames = new CheckBox
            {
                Text = StringTable.GetString(177),
                Location = new Point(215, yPos),
                AutoSize = true,
                Enabled = hasSevenZip,
                ForeColor = p.SubText
            };
            this.Controls.Add(chkEncryptNames);

            yPos += 38;

            // This must run after chkEncryptNames exists, because a changed format selection calls
            // UpdateOutputExtension, which reads and sets that checkbox.
            SyncFormatFromOutputPath();

            var btnCreate = FormStyler.CreateButton(isConvertMode ? StringTable.GetString(178) : StringTable.GetString(179), 316, yPos, 132, 36, p.Accent, Color.FromArgb(20, 20, 32));
            btnCreate.Click += delegate
            {
                // Convert mode needs no sources; create mode needs at least one.
                if (!convertMode && Sources.Count == 0)
                {
                    MessageBox.Show(this, StringTable.GetString(180), StringTable.GetString(181), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (string.IsNullOrWhiteSpace(txtOutput.Text))
                {
                    MessageBox.Show(this, StringTable.GetString(182), StringTable.GetString(181), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Level and split choices are positional: each combo's selected index picks the
                // value at the same position. For example, the default level index 3 gives 5, and
                // split index 0 gives string-table entry 27.
                int[] levels = new int[] { 0, 1, 3, 5, 7, 9 };
                string[] splits = new string[] { StringTable.GetString(27), StringTable.GetString(183), StringTable.GetString(184), StringTable.GetString(185), StringTable.GetString(186) };

                // SelectedItem is non-null here because each combo is a drop-down list given an
                // initial selection in the constructor.
                Options = new CompressOptions
                {
                    OutputPath = txtOutput.Text.Trim(),
                    Format = cmbFormat.SelectedItem.ToString(),
                    CompressionLevel = levels[cmbLevel.SelectedIndex],
                    Password = txtPass.Text,
                    EncryptNames = chkEncryptNames.Checked,
                    VolumeSize = splits[cmbSplit.SelectedIndex]
                };
                DialogResult = DialogResult.OK;
                Close();
            };
            this.Controls.Add(btnCreate);

            var btnCancel = FormStyler.CreateButton(StringTable.GetString(134), 456, yPos, 84, 36, p.Hover, p.Text);
            btnCancel.DialogResult = DialogResult.Cancel;
            this.Controls.Add(btnCancel);

            this.AcceptButton = btnCreate;
            this.CancelButton = btnCancel;
        }

        /// <summary>
        /// Paths already in Sources are ignored (List.Contains compares strings ordinally and
        /// case-sensitively); new ones go into both Sources and the list box. Only for the first
        /// source, and only while the output path still ends with a particular string-table suffix,
        /// the output path is rebuilt beside that source from its name plus the selected format.
        /// </summary>
        private void AddSource(string path)
        {
            if (Sources.Contains(path)) return;
            Sources.Add(path);
            lstSources.Items.Add(path);
            if (Sources.Count == 1 && txtOutput.Text.EndsWith(StringTable.GetString(187), StringComparison.OrdinalIgnoreCase))
            {
                string parent = Path.GetDirectoryName(path) ?? StringTable.GetString(27);
                string baseName = Path.GetFileNameWithoutExtension(path);
                // For a folder, trailing backslashes are trimmed first, because otherwise
                // GetFileName would return an empty string. For example, C:\Data\ gives Data, and
                // a folder name containing a dot keeps its full text.
                if (Directory.Exists(path)) baseName = Path.GetFileName(path.TrimEnd('\\'));

                // If nothing is selected, the first format's string-table name is used.
                string selectedFmt = cmbFormat.SelectedItem != null ? cmbFormat.SelectedItem.ToString() : StringTable.GetString(71);
                txtOutput.Text = Path.Combine(parent, baseName + StringTable.GetString(188) + selectedFmt);
            }
        }

        /// <summary>
        /// Replaces the output path's extension with one built from the selected format name, and
        /// leaves an empty path untouched. chkEncryptNames is enabled only when the selected format
        /// equals string-table entry 81.
        /// </summary>
        private void UpdateOutputExtension()
        {
            if (cmbFormat.SelectedItem == null) return;
            string fmt = cmbFormat.SelectedItem.ToString();
            string targetPath = txtOutput.Text.Trim();
            if (!string.IsNullOrEmpty(targetPath))
            {
                txtOutput.Text = Path.ChangeExtension(targetPath, StringTable.GetString(188) + fmt);
            }
            chkEncryptNames.Enabled = (fmt == StringTable.GetString(81));
        }

        /// <summary>
        /// Lower-cases the extension without its dot and selects the first format whose text equals
        /// it exactly. For example, out.ABC selects an item reading abc. With no match, the current
        /// selection is kept.
        /// </summary>
        private void SyncFormatFromOutputPath()
        {
            string path = txtOutput.Text;
            string ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
            for (int i = 0; i < cmbFormat.Items.Count; i++)
            {
                if (cmbFormat.Items[i].ToString() == ext)
                {
                    // Setting a different index raises SelectedIndexChanged, which rewrites the
                    // extension through UpdateOutputExtension.
                    cmbFormat.SelectedIndex = i;
                    return;
                }
            }
        }
    }
}
