/*
 * Holds the data types passed between archive operations, the light and dark colour palettes,
 * file-type and size helpers, a small settings store and the process entry point. Main checks the
 * executable seal through NativeArchiveCore, loads settings to pick a palette, then dispatches on
 * the first argument. The options are shell install or uninstall, a verb plus a list file,
 * extraction or compression commands with paths, or opening a file in MainForm. Path commands
 * first pass through GatherBatch, where a named mutex and named pipe let processes launched
 * moments apart merge their paths into one batch run by the first process. The Run helpers wrap
 * SevenZipRunner work in progress dialogs and turn the dialog outcome into the exit code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ArchiveTools
{
    /// <summary>
    /// One item of an archive listing, either a file or a directory.
    /// </summary>
    public class ArchiveEntry
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
        public long Size { get; set; }
        public long PackedSize { get; set; }
        public DateTime Modified { get; set; }
        public string Comment { get; set; }
        public bool IsEncrypted { get; set; }
        public string Method { get; set; }
        public string Attributes { get; set; }

        /// <summary>
        /// Sets every string property to empty so readers of a fresh entry never see null text.
        /// </summary>
        public ArchiveEntry()
        {
            Path = string.Empty; Name = string.Empty;
            Comment = string.Empty; Method = string.Empty; Attributes = string.Empty;
        }
    }

    /// <summary>
    /// Totals for an archive that is being built or inspected, including the figures that feed
    /// SavingsPercent.
    /// </summary>
    public class CompressionStats
    {
        public string ArchivePath { get; set; }
        public string Format { get; set; }
        public string Destination { get; set; }
        public int FileCount { get; set; }
        public int FolderCount { get; set; }
        public long OriginalSize { get; set; }
        public long CompressedSize { get; set; }
        public long EstimatedSize { get; set; }
        public bool IsSolid { get; set; }
        public bool HasErrors { get; set; }
        public bool EncryptedList { get; set; }

        /// <summary>
        /// Uses CompressedSize when it is known and EstimatedSize otherwise. For example,
        /// OriginalSize 1000 with CompressedSize 0 and EstimatedSize 400 gives (1 - 0.4) * 100 =
        /// 60. A packed size of 1200 would give -20, which is clamped to 0.
        /// </summary>
        public double SavingsPercent
        {
            get
            {
                // A zero or negative original size would otherwise divide by zero or give a
                // meaningless ratio.
                if (OriginalSize <= 0) return 0;
                long packed = CompressedSize > 0 ? CompressedSize : EstimatedSize;
                double savings = (1.0 - ((double)packed / OriginalSize)) * 100.0;
                return savings < 0 ? 0 : savings;
            }
        }
    }

    /// <summary>
    /// Settings for one compression run; RunCompression fills in the path, format and level.
    /// </summary>
    public class CompressOptions
    {
        public string OutputPath { get; set; }
        public string Format { get; set; }
        public int CompressionLevel { get; set; }
        public string Password { get; set; }
        public bool DeleteSource { get; set; }
        public string Comment { get; set; }
        public bool EncryptNames { get; set; }
        public string VolumeSize { get; set; }

        public CompressOptions()
        {
            OutputPath = string.Empty;
            Format = StringTable.GetString(71);
            // Level 5 matches what the plain compress command passes, and the stronger command
            // passes 9.
            CompressionLevel = 5;
            Password = string.Empty;
            DeleteSource = false;
            Comment = string.Empty;
        }
    }
    public enum OverwriteMode { Prompt, Replace, Skip }
    /// <summary>
    /// Settings for one extraction. Defaults create a subfolder, prompt on overwrite and exclude
    /// nothing.
    /// </summary>
    public class ExtractOptions
    {
        public string DestinationFolder { get; set; }
        public bool CreateSubfolder { get; set; }
        public bool MergeIntoOne { get; set; }
        public bool AutoClose { get; set; }
        public OverwriteMode Overwrite { get; set; }
        public string Password { get; set; }
        public List<string> ExcludedNames { get; set; }

        public ExtractOptions()
        {
            DestinationFolder = string.Empty;
            CreateSubfolder = true;
            Overwrite = OverwriteMode.Prompt;
            Password = string.Empty;
            // Starts as an empty list rather than null so callers can add or test names without a
            // check.
            ExcludedNames = new List<string>();
        }
    }

    /// <summary>
    /// Outcome of an archive operation, carrying its message, details, output path and any listed
    /// entries.
    /// </summary>
    public class OperationResult
    {
        public bool Success { get; set; }
        public bool HasWarnings { get; set; }
        public bool Cancelled { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        public string OutputPath { get; set; }
        public List<ArchiveEntry> Entries { get; set; }

        public OperationResult()
        {
            Message = string.Empty;
            Details = string.Empty;
            OutputPath = string.Empty;
            Entries = new List<ArchiveEntry>();
        }

        public static OperationResult CreateSuccess(string message)
        {
            return new OperationResult { Success = true, Message = message };
        }

        /// <summary>
        /// A null details argument is stored as empty, so Details is never null on a failed result.
        /// </summary>
        public static OperationResult Fail(string message, string details)
        {
            return new OperationResult { Success = false, Message = message, Details = details ?? string.Empty };
        }
    }

    /// <summary>
    /// Named colour roles that the forms read, so the whole UI can switch between light and dark at
    /// once.
    /// </summary>
    public class ThemePalette
    {
        public bool IsDark { get; set; }
        public Color Background { get; set; }
        public Color Surface { get; set; }
        public Color SurfaceAlt { get; set; }
        public Color Field { get; set; }
        public Color Hover { get; set; }
        public Color Highlight { get; set; }
        public Color Border { get; set; }
        public Color Text { get; set; }
        public Color SubText { get; set; }
        public Color Muted { get; set; }
        public Color Accent { get; set; }
        public Color AccentHover { get; set; }
        public Color Success { get; set; }
        public Color Warning { get; set; }
        public Color Danger { get; set; }

        public static ThemePalette Dark()
        {
            return new ThemePalette
            {
                IsDark = true,
                Background = Color.FromArgb(24, 24, 37),
                Surface = Color.FromArgb(30, 30, 46),
                SurfaceAlt = Color.FromArgb(40, 42, 62),
                Field = Color.FromArgb(17, 17, 27),
                Hover = Color.FromArgb(49, 50, 68),
                Highlight = Color.FromArgb(59, 89, 152),
                Border = Color.FromArgb(69, 71, 90),
                Text = Color.FromArgb(228, 232, 248),
                SubText = Color.FromArgb(180, 190, 220),
                Muted = Color.FromArgb(127, 132, 156),
                Accent = Color.FromArgb(137, 180, 250),
                AccentHover = Color.FromArgb(116, 199, 236),
                Success = Color.FromArgb(166, 227, 161),
                Warning = Color.FromArgb(249, 226, 175),
                Danger = Color.FromArgb(243, 139, 168)
            };
        }

        public static ThemePalette Light()
        {
            return new ThemePalette
            {
                IsDark = false,
                Background = Color.FromArgb(246, 248, 252),
                Surface = Color.FromArgb(255, 255, 255),
                SurfaceAlt = Color.FromArgb(236, 240, 248),
                Field = Color.FromArgb(255, 255, 255),
                Hover = Color.FromArgb(226, 234, 248),       // hover: light blue-tinted
                Highlight = Color.FromArgb(204, 226, 255),
                Border = Color.FromArgb(208, 215, 228),
                Text = Color.FromArgb(24, 28, 38),
                SubText = Color.FromArgb(72, 82, 102),
                Muted = Color.FromArgb(120, 130, 150),
                Accent = Color.FromArgb(30, 102, 245),
                AccentHover = Color.FromArgb(23, 82, 205),
                Success = Color.FromArgb(34, 139, 68),
                Warning = Color.FromArgb(196, 118, 12),
                Danger = Color.FromArgb(210, 48, 72)
            };
        }
    }

    /// <summary>
    /// Extension tests, human-readable sizes and type labels for files shown in the UI.
    /// </summary>
    public static class FileKinds
    {
        /// <summary>
        /// HasArchiveExtension compares these against Path.GetExtension output, which includes the
        /// leading dot and is lowercased there. An entry only matches if it is stored in that same
        /// form.
        /// </summary>
        public static readonly string[] ArchiveExtensions = new string[]
        {
            StringTable.GetString(14), StringTable.GetString(280), StringTable.GetString(281), StringTable.GetString(249), StringTable.GetString(282), StringTable.GetString(283),
            StringTable.GetString(284), StringTable.GetString(510), StringTable.GetString(285), StringTable.GetString(511), StringTable.GetString(286), StringTable.GetString(287),
            StringTable.GetString(512), StringTable.GetString(513), StringTable.GetString(514), StringTable.GetString(15), StringTable.GetString(16), StringTable.GetString(17), StringTable.GetString(18),
            StringTable.GetString(515), StringTable.GetString(516), StringTable.GetString(517)
        };

        /// <summary>
        /// Only the last extension is tested, so "a.tar.gz" is checked as ".gz". The match is exact
        /// against the table.
        /// </summary>
        public static bool HasArchiveExtension(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            for (int i = 0; i < ArchiveExtensions.Length; i++)
            {
                if (ArchiveExtensions[i] == ext) return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike HasArchiveExtension, this asks NativeArchiveCore and does not consult the
        /// extension table.
        /// </summary>
        public static bool IsArchive(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            return NativeArchiveCore.IsWritableFormat(path);
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the largest unit is reached. For
        /// example, 1536 bytes becomes 1.5 with unit index 1. At index 0 the raw byte count is
        /// formatted with its own pattern, and negative input returns a fixed string.
        /// </summary>
        public static string FormatSize(long bytes)
        {
            if (bytes < 0) return StringTable.GetString(518);
            string[] units = new string[]
            { StringTable.GetString(519), StringTable.GetString(520), StringTable.GetString(521), StringTable.GetString(522), StringTable.GetString(523) };
            double value = bytes;
            int unit = 0;
            while (value >= 1024.0 && unit < units.Length - 1)
            {
                value /= 1024.0;
                unit++;
            }
            if (unit == 0) return string.Format(StringTable.GetString(524), bytes);
            return string.Format(StringTable.GetString(525), value, units[unit]);
        }

        /// <summary>
        /// Folders are checked first and files without an extension get their own label. Media,
        /// image, code and archive groups prefix the uppercased extension to a group suffix, so
        /// "song.flac" yields "FLAC" plus the audio suffix. Unlisted extensions use the generic
        /// suffix.
        /// </summary>
        public static string DescribeFileType(string fileName, bool isFolder)
        {
            if (isFolder) return StringTable.GetString(526);
            string ext = Path.GetExtension(fileName).ToLowerInvariant();
            if (string.IsNullOrEmpty(ext)) return StringTable.GetString(527);
            switch (ext)
            {
                case ".mp3": case ".wav": case ".flac":
                case ".m4a": case ".aac": case ".ogg":
                    return ext.Substring(1).ToUpperInvariant() + StringTable.GetString(528);
                case ".mp4": case ".mkv": case ".avi":
                case ".mov": case ".webm": case ".wmv":
                    return ext.Substring(1).ToUpperInvariant() + StringTable.GetString(529);
                case ".jpg": case ".jpeg": case ".png":
                case ".gif": case ".webp": case ".bmp": case ".svg": case ".ico":
                    return ext.Substring(1).ToUpperInvariant() + StringTable.GetString(530);
                case ".pdf":
                    return StringTable.GetString(531);
                case ".doc": case ".docx":
                    return StringTable.GetString(532);
                case ".xls": case ".xlsx": case ".csv":
                    return StringTable.GetString(533);
                case ".ppt": case ".pptx":
                    return StringTable.GetString(534);
                case ".txt": case ".md": case ".log": case ".ini": case ".cfg":
                    return StringTable.GetString(535);
                case ".json": case ".xml": case ".yaml": case ".yml":
                    return StringTable.GetString(536);
                case ".cs": case ".js": case ".ts": case ".py":
                case ".ps1": case ".html": case ".css": case ".cpp":
                case ".c": case ".java":
                    return ext.Substring(1).ToUpperInvariant() + StringTable.GetString(537);
                case ".exe": case ".msi": case ".bat": case ".cmd":
                    return StringTable.GetString(538);
                case ".dll": case ".sys":
                    return StringTable.GetString(539);
                case ".zip": case ".rar": case ".7z": case ".tar": case ".gz": case ".iso":
                    return ext.Substring(1).ToUpperInvariant() + StringTable.GetString(540);
                default:
                    return ext.Substring(1).ToUpperInvariant() + StringTable.GetString(541);
            }
        }
    }

    /// <summary>
    /// Persists the theme choice and a most-recent-first list of at most ten opened files in a text
    /// file under the user's ApplicationData folder.
    /// </summary>
    public static class AppSettings
    {
        private static string SettingsFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData),
                    StringTable.GetString(181));
            }
        }

        private static string SettingsFile
        {
            get { return Path.Combine(SettingsFolder, StringTable.GetString(542)); }
        }

        public static bool DarkMode { get; set; }
        public static List<string> RecentFiles { get; set; }

        /// <summary>
        /// Dark mode is the default until Load finds a saved value.
        /// </summary>
        static AppSettings()
        {
            DarkMode = true;
            RecentFiles = new List<string>();
        }

        /// <summary>
        /// Reads the file line by line and recognises two prefixes. Every I/O or parse error is
        /// swallowed, so a bad file leaves whatever was read before the failure.
        /// </summary>
        public static void Load()
        {
            try
            {
                // With no file the in-memory list is kept, because Clear only runs once the file
                // is known to exist.
                if (!File.Exists(SettingsFile)) return;
                RecentFiles.Clear();
                string[] lines = File.ReadAllLines(SettingsFile);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    if (line.StartsWith(StringTable.GetString(543)))
                    {
                        bool dark;
                        // The value is taken as the text after the first 9 characters; an
                        // unparsable value leaves DarkMode unchanged.
                        if (bool.TryParse(line.Substring(9), out dark)) DarkMode = dark;
                    }
                    else if (line.StartsWith(StringTable.GetString(544)))
                    {
                        // The path is the text after the first 7 characters. It is kept only if it
                        // is non-empty, still exists on disk and is not already in the list.
                        string path = line.Substring(7).Trim();
                        if (!string.IsNullOrEmpty(path) && File.Exists(path) && !RecentFiles.Contains(path)) RecentFiles.Add(path);
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// Writes the theme line first and then up to ten recent paths. Errors are swallowed, so a
        /// failed save is silent.
        /// </summary>
        public static void Save()
        {
            try
            {
                if (!Directory.Exists(SettingsFolder)) Directory.CreateDirectory(SettingsFolder);
                List<string> lines = new List<string>();
                lines.Add(StringTable.GetString(543) + DarkMode.ToString());
                int count = Math.Min(RecentFiles.Count, 10);
                for (int i = 0; i < count; i++) lines.Add(StringTable.GetString(544) + RecentFiles[i]);
                File.WriteAllLines(SettingsFile, lines.ToArray());
            }
            catch {}
        }

        /// <summary>
        /// Moves the path to the front, dropping any earlier copy that differs only in letter case.
        /// It trims the list to ten and saves at once, so every call writes the file.
        /// </summary>
        public static void AddRecentFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            RecentFiles.RemoveAll(delegate(string p) { return string.Equals(p, path, StringComparison.OrdinalIgnoreCase); });
            RecentFiles.Insert(0, path);
            if (RecentFiles.Count > 10) RecentFiles.RemoveRange(10, RecentFiles.Count - 10);
            Save();
        }
    }

    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // These must run before any form or message box is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string sealInfo;
            try
            {
                // A negative seal result shows notice 3 and exits with 1. An exception during the
                // check shows a different message, and also exits with 1 before settings or UI
                // load.
                if (NativeArchiveCore.VerifyExeSeal(out sealInfo) < 0)
                {
                    MessageBox.Show(NativeArchiveCore.GetNoticeText(3),
                        StringTable.GetString(545), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
            }
            catch
            {
                MessageBox.Show(StringTable.GetString(546),
                    StringTable.GetString(547), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            AppSettings.Load();
            // The palette is chosen once here and handed to every dialog that the command paths
            // open.
            ThemePalette palette = AppSettings.DarkMode ? ThemePalette.Dark() : ThemePalette.Light();

            if (args != null && args.Length > 0)
            {
                // The command is trimmed and lowercased, so each command string it is compared
                // with must be lowercase to match.
                string command = args[0].Trim().ToLowerInvariant();
                if (command == StringTable.GetString(225))
                {
                    ShellIntegration.Install(Application.ExecutablePath, true, true);
                    return 0;
                }
                if (command == StringTable.GetString(232))
                {
                    ShellIntegration.Uninstall();
                    return 0;
                }
                // Verb-plus-list-file form, which needs at least three arguments. The list is read
                // as UTF-8, one path per line, with blank lines dropped, and the file is deleted
                // after reading. Any read failure leaves the list empty and exits with 0.
                if (command == StringTable.GetString(548) && args.Length >= 3)
                {
                    string verb = args[1].Trim().ToLowerInvariant();
                    string listFile = args[2];
                    List<string> items = new List<string>();
                    try
                    {
                        if (File.Exists(listFile))
                        {
                            string[] lines = File.ReadAllLines(listFile, Encoding.UTF8);
                            for (int i = 0; i < lines.Length; i++)
                            {
                                string line = (lines[i] ?? StringTable.GetString(27)).Trim();
                                if (!string.IsNullOrEmpty(line)) items.Add(line);
                            }
                            try { File.Delete(listFile); } catch {}
                        }
                    }
                    catch {}

                    if (items.Count == 0) return 0;

                    // Each verb maps to the same helper and mode as the matching path command
                    // further down; the two compress verbs differ in format and in level 5 versus
                    // 9.
                    if (verb == StringTable.GetString(549)) return RunExtraction(items, StringTable.GetString(250), null, palette);
                    if (verb == StringTable.GetString(550)) return RunExtraction(items, StringTable.GetString(240), null, palette);
                    if (verb == StringTable.GetString(551)) return RunExtractWithOptions(items, palette);
                    if (verb == StringTable.GetString(552)) return RunExtraction(items, StringTable.GetString(242), null, palette);
                    if (verb == StringTable.GetString(553)) return RunCompression(items, StringTable.GetString(71), 5, palette);
                    if (verb == StringTable.GetString(554)) return RunCompression(items, StringTable.GetString(81), 9, palette);
                    if (verb == StringTable.GetString(555))
                    {
                        MainForm form = new MainForm(null);
                        // The compress dialog is opened from Shown so that the main form exists
                        // and is visible before the dialog appears over it.
                        form.Shown += delegate { form.ShowCompressDialog(items); };
                        Application.Run(form);
                        return 0;
                    }
                    return 0;
                }

                // The batch key is a fixed prefix plus the command without leading dashes, so each
                // command collects its own batch separately. With fewer than two arguments these
                // commands fall through to the file-open check below.
                if (command == StringTable.GetString(549) || command == StringTable.GetString(550) || command == StringTable.GetString(551) || command == StringTable.GetString(552))
                {
                    if (args.Length >= 2)
                    {
                        List<string> given = CollectPaths(args, 1);
                        List<string> batch = GatherBatch(StringTable.GetString(556) + command.TrimStart('-'), given);
                        // Null means the paths were sent to another process that is already
                        // collecting this batch, so this process exits.
                        if (batch == null) return 0;
                        if (command == StringTable.GetString(549)) return RunExtraction(batch, StringTable.GetString(250), null, palette);
                        if (command == StringTable.GetString(550)) return RunExtraction(batch, StringTable.GetString(240), null, palette);
                        if (command == StringTable.GetString(552)) return RunExtraction(batch, StringTable.GetString(242), null, palette);
                        if (command == StringTable.GetString(551)) return RunExtractWithOptions(batch, palette);
                    }
                }

                if (command == StringTable.GetString(553) || command == StringTable.GetString(554) || command == StringTable.GetString(555))
                {
                    if (args.Length >= 2)
                    {
                        List<string> given = CollectPaths(args, 1);
                        List<string> batch = GatherBatch(StringTable.GetString(557) + command.TrimStart('-'), given);
                        if (batch == null) return 0;
                        if (command == StringTable.GetString(553) || command == StringTable.GetString(554))
                        {
                            string format = command == StringTable.GetString(554) ? StringTable.GetString(81) : StringTable.GetString(71);
                            int level = command == StringTable.GetString(554) ? 9 : 5;
                            return RunCompression(batch, format, level, palette);
                        }
                        MainForm form = new MainForm(null);
                        form.Shown += delegate { form.ShowCompressDialog(batch); };
                        Application.Run(form);
                        return 0;
                    }
                }

                // A lone argument that names an existing file is opened in the main window;
                // anything else falls through to an empty window.
                if (File.Exists(args[0]))
                {
                    Application.Run(new MainForm(args[0]));
                    return 0;
                }
            }

            Application.Run(new MainForm(null));
            return 0;
        }

        /// <summary>
        /// Null arguments are replaced by string 27 before trimming, and blank results are dropped.
        /// </summary>
        private static List<string> CollectPaths(string[] args, int startIdx)
        {
            List<string> paths = new List<string>();
            for (int i = startIdx; i < args.Length; i++)
            {
                string p = (args[i] ?? StringTable.GetString(27)).Trim();
                if (!string.IsNullOrEmpty(p)) paths.Add(p);
            }
            return paths;
        }

        /// <summary>
        /// Merges paths from processes started together, for example one per file selected in the
        /// shell. More than one path skips batching. Otherwise the first process to create the
        /// named mutex listens on the named pipe, and later processes send their paths there and
        /// return null. A later process that cannot deliver within 800 ms returns its own paths and
        /// handles them alone.
        /// </summary>
        private static List<string> GatherBatch(string batchKey, List<string> initialPaths)
        {
            if (initialPaths.Count > 1) return initialPaths;

            string mutexName = StringTable.GetString(558) + batchKey;
            string pipeName = StringTable.GetString(559) + batchKey;
            bool created = false;
            Mutex mtx = null;
            try {
            // Requests initial ownership. The created flag is true only for the process that made
            // the mutex, and only that one owns it and may release it.
            mtx = new Mutex(true, mutexName, out created);
            if (!created)
            {
                try
                {
                    using (NamedPipeClientStream pipe = new NamedPipeClientStream(StringTable.GetString(188), pipeName, PipeDirection.Out))
                    {
                        // The collecting process may not have started its pipe server yet, so the
                        // connect waits up to 800 ms before failing into the catch.
                        pipe.Connect(800);
                        using (StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false)))
                        {
                            foreach (string p in initialPaths) writer.WriteLine(p);
                            writer.Flush();
                        }
                    }
                    return null;
                }
                catch { return initialPaths; }
            }

            List<string> collected = new List<string>(initialPaths);
            // Case-insensitive, so the same path sent twice with different letter case is kept
            // once, in first-arrival order.
            HashSet<string> seen = new HashSet<string>(initialPaths, StringComparer.OrdinalIgnoreCase);
            DateTime lastArrival = DateTime.UtcNow;
            // Collection stops at 1400 ms total, or earlier once 220 ms pass with no new path.
            // Paths arriving at 0, 100 and 200 ms end the wait at roughly 420 to 460 ms, given the
            // 40 ms polling step.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(1400);
            CancellationTokenSource stopPipe = new CancellationTokenSource();

            // Each pass creates a fresh server instance and serves one client connection. All
            // clients share the pipe name, so a high instance limit is used.
            Task listenTask = Task.Run(delegate
            {
                while (!stopPipe.IsCancellationRequested)
                {
                    try
                    {
                        using (NamedPipeServerStream serverPipe = new NamedPipeServerStream(
                            pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
                            PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                        {
                            IAsyncResult ar = serverPipe.BeginWaitForConnection(null, null);
                            // Waits for either a client or cancellation, so cancelling does not
                            // leave the thread blocked in a connect wait.
                            WaitHandle.WaitAny(new WaitHandle[] { ar.AsyncWaitHandle, stopPipe.Token.WaitHandle });
                            if (stopPipe.IsCancellationRequested) break;
                            serverPipe.EndWaitForConnection(ar);
                            using (StreamReader reader = new StreamReader(serverPipe, Encoding.UTF8))
                            {
                                string line;
                                while ((line = reader.ReadLine()) != null)
                                {
                                    string p = line.Trim();
                                    if (string.IsNullOrEmpty(p)) continue;
                                    // The lock covers collected, seen and lastArrival, which the
                                    // polling loop below also reads.
                                    lock (collected)
                                    {
                                        if (seen.Add(p)) collected.Add(p);
                                        lastArrival = DateTime.UtcNow;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // A broken or refused connection is skipped and listening resumes; only
                        // cancellation ends the loop.
                        if (stopPipe.IsCancellationRequested) break;
                    }
                }
            });

            while (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(40);
                DateTime latest;
                lock (collected) latest = lastArrival;
                if ((DateTime.UtcNow - latest).TotalMilliseconds >= 220) break;
            }

            stopPipe.Cancel();
            // The listener finishes reading a connection already open, then stops, so collected
            // holds every path sent and no longer changes once returned.
            try { listenTask.Wait(); } catch {}
            stopPipe.Dispose();
            return collected;
            } finally 
            {
                // Only the creator owns the mutex and releases it; every process disposes its
                // handle. Once released, later launches start a new batch.
                if (mtx != null)
                {
                    if (created) { try { mtx.ReleaseMutex(); } catch {} }
                    mtx.Dispose();
                }
            }
        }

        /// <summary>
        /// ExtractionProgressForm does the work for every archive in the given mode. A null
        /// fixedDest leaves the destination to that form. OK maps to exit code 0 and anything else
        /// to 1.
        /// </summary>
        private static int RunExtraction(List<string> archives, string mode, string fixedDest, ThemePalette palette)
        {
            SevenZipRunner engine = new SevenZipRunner();
            using (ExtractionProgressForm progress = new ExtractionProgressForm(engine, archives, mode, fixedDest, palette))
            {
                return progress.ShowDialog() == DialogResult.OK ? 0 : 1;
            }
        }

        /// <summary>
        /// Shows one options dialog built from the first archive and returns 0 if it is cancelled.
        /// With several archives, only the merge choice and destination folder carry over to the
        /// batch run. A single archive uses the full options through RunSingleExtract.
        /// </summary>
        private static int RunExtractWithOptions(List<string> archives, ThemePalette palette)
        {
            SevenZipRunner engine = new SevenZipRunner();
            using (ExtractOptionsForm dialog = new ExtractOptionsForm(archives[0], 0, StringTable.GetString(27), palette))
            {
                dialog.StartPosition = FormStartPosition.CenterScreen;
                if (archives.Count > 1) dialog.Text = string.Format(StringTable.GetString(560), archives.Count);
                if (dialog.ShowDialog() != DialogResult.OK) return 0;
                ExtractOptions options = dialog.Options;
                if (archives.Count > 1)
                {
                    string mode = options.MergeIntoOne ? StringTable.GetString(250) : StringTable.GetString(240);
                    return RunExtraction(archives, mode, options.DestinationFolder, palette);
                }
                return RunSingleExtract(engine, archives[0], options, StringTable.GetString(65) + Path.GetFileName(archives[0]), palette);
            }
        }

        /// <summary>
        /// Reruns the extraction after a password prompt whenever the progress dialog ends with
        /// Retry. Declining the prompt returns 1.
        /// </summary>
        private static int RunSingleExtract(SevenZipRunner engine, string archivePath, ExtractOptions opt, string title, ThemePalette palette)
        {
            // The delegate reads opt when it runs, so a password stored in opt.Password before the
            // next loop pass is used on the retry.
            Func<Action<int, string>, CancellationToken, Task<OperationResult>> work = delegate(Action<int, string> prog, CancellationToken ct)
            {
                return engine.ExtractAsync(archivePath, opt, null, prog, ct);
            };
            while (true)
            {
                using (ProgressDialog progress = new ProgressDialog(title, work, opt.AutoClose, palette))
                {
                    DialogResult result = progress.ShowDialog();
                    if (result == DialogResult.Retry)
                    {
                        using (PasswordPromptForm prompt = new PasswordPromptForm(StringTable.GetString(253), StringTable.GetString(561) + Path.GetFileName(archivePath) + StringTable.GetString(458), palette))
                        {
                            prompt.StartPosition = FormStartPosition.CenterScreen;
                            if (prompt.ShowDialog() == DialogResult.OK) { opt.Password = prompt.EnteredPassword; continue; }
                            return 1;
                        }
                    }
                    return result == DialogResult.OK ? 0 : 1;
                }
            }
        }

        /// <summary>
        /// Names the archive after a single source, without its extension, or after a folder. For
        /// several sources it uses the parent folder name, or string 562 when that name is empty,
        /// as at a drive root. The archive goes next to the first source.
        /// </summary>
        private static int RunCompression(List<string> sources, string format, int level, ThemePalette palette)
        {
            SevenZipRunner engine = new SevenZipRunner();
            string first = sources[0];
            // GetDirectoryName returns null for a root path, in which case the working directory
            // is used.
            string folder = Path.GetDirectoryName(first) ?? Environment.CurrentDirectory;
            string baseName;
            if (sources.Count == 1) baseName = Directory.Exists(first) ? Path.GetFileName(first.TrimEnd('\\')) : Path.GetFileNameWithoutExtension(first);
            else { string parentName = Path.GetFileName(folder.TrimEnd('\\')); baseName = string.IsNullOrEmpty(parentName) ? StringTable.GetString(562) : parentName; }
            string outputPath = Path.Combine(folder, baseName + StringTable.GetString(188) + format);
            int counter = 1;
            // Counter names built by pattern 563 are tried from 1 upward until no existing file
            // has that name, so an existing archive is never overwritten.
            while (File.Exists(outputPath)) { outputPath = Path.Combine(folder, string.Format(StringTable.GetString(563), baseName, counter, format)); counter++; }
            CompressOptions opt = new CompressOptions { OutputPath = outputPath, Format = format, CompressionLevel = level };
            string title = sources.Count == 1 ? StringTable.GetString(564) + Path.GetFileName(outputPath) : string.Format(StringTable.GetString(565), sources.Count, Path.GetFileName(outputPath));
            // The progress dialog does not close by itself here, and the exit code is 0 only if it
            // ends with OK.
            using (ProgressDialog progress = new ProgressDialog(title, (Action<int, string> prog, CancellationToken ct) => engine.CreateAsync(sources, opt, prog, ct), false, palette))
            {
                return progress.ShowDialog() == DialogResult.OK ? 0 : 1;
            }
        }
    }
}
