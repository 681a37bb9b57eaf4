using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ArchiveTools
{
    /// <summary>
    /// The archive engine. It runs the 7-Zip command line: a copy beside the program first, else
    /// the first one on PATH. 7-Zip never waits on a console prompt, because its input is closed
    /// and a password switch is always given where one may be asked for.
    /// </summary>
    public class SevenZipRunner
    {
        private static readonly string[] ExecutableNames = { "7zz", "7z", "7za", "7z.exe", "7za.exe" };

        /// <summary>Null when no 7-Zip was found.</summary>
        public string ExecutablePath { get; private set; }

        public SevenZipRunner()
        {
            List<string> folders = new List<string> { AppDomain.CurrentDomain.BaseDirectory };
            folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator));
            foreach (string folder in folders)
            {
                foreach (string name in ExecutableNames)
                {
                    if (ExecutablePath == null && !string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, name)))
                        ExecutablePath = Path.Combine(folder, name);
                }
            }
        }

        private class RunOutput
        {
            public int ExitCode;
            public string Output;
            public string Errors;
            public bool Cancelled;
        }

        /// <summary>
        /// Lists the archive with 7-Zip's technical listing. Message holds the archive type that
        /// 7-Zip reports, and Entries one ArchiveEntry for each item.
        /// </summary>
        public async Task<OperationResult> ListAsync(string archivePath, string password)
        {
            RunOutput run = await RunAsync(new List<string> { "l", "-slt", "-p" + password, "--", archivePath }, null, CancellationToken.None);
            OperationResult result = Interpret(run, "Reading the archive", string.Empty, null);
            if (!result.Success) return result;
            ArchiveEntry entry = null;
            bool inItems = false;
            foreach (string line in run.Output.Split('\n'))
            {
                string text = line.TrimEnd('\r');
                if (text.StartsWith("----------")) { inItems = true; continue; }
                int eq = text.IndexOf(" = ", StringComparison.Ordinal);
                string key = eq > 0 ? text.Substring(0, eq) : text.TrimEnd(' ', '=');
                string value = eq > 0 ? text.Substring(eq + 3) : string.Empty;
                if (!inItems)
                {
                    if (key == "Type") result.Message = value;
                    continue;
                }
                if (key == "Path")
                {
                    entry = new ArchiveEntry { Path = value, Name = Path.GetFileName(value.Replace('\\', '/')) };
                    result.Entries.Add(entry);
                }
                else if (entry == null) continue;
                else if (key == "Folder") entry.IsDirectory = value == "+";
                else if (key == "Size") entry.Size = ParseLong(value);
                else if (key == "Packed Size") entry.PackedSize = ParseLong(value);
                else if (key == "Encrypted") entry.IsEncrypted = value == "+";
                else if (key == "Method") entry.Method = value;
                else if (key == "Comment") entry.Comment = value;
                else if (key == "Attributes")
                {
                    entry.Attributes = value;
                    if (value.StartsWith("D")) entry.IsDirectory = true;
                }
                else if (key == "Modified" && value.Length >= 19)
                {
                    DateTime modified;
                    if (DateTime.TryParseExact(value.Substring(0, 19), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out modified))
                        entry.Modified = modified;
                }
            }
            return result;
        }

        public async Task<OperationResult> ExtractAsync(string archivePath, ExtractOptions options, IList<string> entries, Action<int, string> progress, CancellationToken token)
        {
            string destination = options.CreateSubfolder && !options.MergeIntoOne
                ? Path.Combine(options.DestinationFolder, NativeArchiveCore.SanitizeArchiveStem(archivePath, false, true))
                : options.DestinationFolder;
            OperationResult listing = await ListAsync(archivePath, options.Password);
            if (!listing.Success) return listing;
            int existing = 0;
            bool encrypted = false;
            foreach (ArchiveEntry entry in listing.Entries)
            {
                if (!IsSelected(entry.Path, entries)) continue;
                encrypted |= entry.IsEncrypted;
                if (entry.IsDirectory || options.Overwrite != OverwriteMode.Prompt) continue;
                try
                {
                    string target = NativeArchiveCore.ResolveSafeEntryPath(destination, entry.Path);
                    if (target != null && File.Exists(target)) existing++;
                }
                catch (UnauthorizedAccessException) { }
            }
            // A wrong password is found by a test first, since 7-Zip leaves empty files behind
            // when it extracts with one.
            if (encrypted)
            {
                RunOutput tested = await RunTest(archivePath, options.Password, entries, progress, token);
                if (tested.ExitCode != 0 || tested.Cancelled) return Interpret(tested, "Extraction", null, null);
            }
            // The user is asked once, before anything is written, and only when files that the
            // extraction would write are already there.
            string overwrite = options.Overwrite == OverwriteMode.Skip ? "-aos" : "-aoa";
            if (existing > 0 && MessageBox.Show(existing + " file(s) already exist in " + destination + ".\nReplace them?", "WinVault", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                overwrite = "-aos";
            List<string> args = new List<string> { "x", "-o" + destination, "-p" + options.Password, overwrite, "-y", "-bsp1", "-bso0" };
            foreach (string name in options.ExcludedNames) args.Add("-xr!" + name);
            args.Add("--");
            args.Add(archivePath);
            if (entries != null) args.AddRange(entries);
            RunOutput run = await RunAsync(args, progress, token);
            return Interpret(run, "Extraction", "Extracted to " + destination, destination);
        }

        public async Task<OperationResult> TestAsync(string archivePath, string password, Action<int, string> progress, CancellationToken token)
        {
            RunOutput run = await RunTest(archivePath, password, null, progress, token);
            return Interpret(run, "The test", "Everything is OK: " + Path.GetFileName(archivePath), null);
        }

        private Task<RunOutput> RunTest(string archivePath, string password, IList<string> entries, Action<int, string> progress, CancellationToken token)
        {
            List<string> args = new List<string> { "t", "-p" + password, "-bsp1", "-bso0", "--", archivePath };
            if (entries != null) args.AddRange(entries);
            return RunAsync(args, progress, token);
        }

        public async Task<OperationResult> CreateAsync(List<string> sources, CompressOptions options, Action<int, string> progress, CancellationToken token)
        {
            // -sae keeps the archive name exactly as given; 7-Zip takes the type from its
            // extension and writes 7z for one it does not know.
            List<string> args = new List<string> { "a", "-sae", "-mx" + options.CompressionLevel, "-bsp1", "-bso0" };
            if (!string.IsNullOrEmpty(options.Password)) args.Add("-p" + options.Password);
            if (options.EncryptNames) args.Add("-mhe=on");
            // A volume size 7-Zip cannot read, such as the no-split choice, splits nothing.
            if (Regex.IsMatch(options.VolumeSize ?? string.Empty, "^[0-9]+[bkmg]?$", RegexOptions.IgnoreCase)) args.Add("-v" + options.VolumeSize);
            args.Add("--");
            args.Add(options.OutputPath);
            // Full paths store each source under its own name, not under the path it was given by.
            foreach (string source in sources) args.Add(Path.GetFullPath(source));
            RunOutput run = await RunAsync(args, progress, token);
            return Interpret(run, "Creating the archive", "Created " + Path.GetFileName(options.OutputPath), options.OutputPath);
        }

        public async Task<OperationResult> DeleteAsync(string archivePath, IList<string> entries, string password, Action<int, string> progress, CancellationToken token)
        {
            // An empty -p makes 7-Zip ask for a password when it updates an archive.
            List<string> args = new List<string> { "d", "-bsp1", "-bso0" };
            if (!string.IsNullOrEmpty(password)) args.Add("-p" + password);
            args.Add("--");
            args.Add(archivePath);
            args.AddRange(entries);
            RunOutput run = await RunAsync(args, progress, token);
            return Interpret(run, "Deleting", "Deleted " + entries.Count + " item(s) from " + Path.GetFileName(archivePath), archivePath);
        }

        public Task<string> ComputeSha256Async(string path)
        {
            return Task.Run(delegate { return NativeArchiveCore.ComputeSha256(path); });
        }

        private static bool IsSelected(string path, IList<string> entries)
        {
            if (entries == null) return true;
            foreach (string selected in entries)
            {
                if (path == selected || path.StartsWith(selected.TrimEnd('/', '\\') + "/") || path.StartsWith(selected.TrimEnd('/', '\\') + "\\")) return true;
            }
            return false;
        }

        private static long ParseLong(string value)
        {
            long number;
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : 0;
        }

        private static OperationResult Interpret(RunOutput run, string action, string success, string outputPath)
        {
            if (run.Cancelled) return new OperationResult { Cancelled = true, Message = action + " was cancelled." };
            if (run.ExitCode == 0) return new OperationResult { Success = true, Message = success, OutputPath = outputPath ?? string.Empty };
            // 7-Zip names the password in its error whenever one is missing or wrong.
            if (run.Errors.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0)
                return new OperationResult { HasWarnings = true, Message = "A password is needed, or the one given is wrong.", Details = run.Errors.Trim() };
            return OperationResult.Fail(action + " failed (7-Zip exit code " + run.ExitCode + ").", run.Errors.Trim());
        }

        private Task<RunOutput> RunAsync(List<string> args, Action<int, string> progress, CancellationToken token)
        {
            return Task.Run(delegate
            {
                if (ExecutablePath == null) return new RunOutput { ExitCode = -1, Output = string.Empty, Errors = "7-Zip was not found beside the program or on PATH." };
                StringBuilder line = new StringBuilder();
                foreach (string arg in args) line.Append(line.Length > 0 ? " \"" : "\"").Append(arg.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
                ProcessStartInfo psi = new ProcessStartInfo(ExecutablePath, line.ToString())
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };
                using (Process process = Process.Start(psi))
                using (token.Register(delegate { try { process.Kill(); } catch { } }))
                {
                    process.StandardInput.Close();
                    Task<string> errors = process.StandardError.ReadToEndAsync();
                    StringBuilder output = new StringBuilder();
                    StringBuilder digits = new StringBuilder();
                    int c;
                    // -bsp1 writes percentages such as " 45%" between backspaces, not lines.
                    while ((c = process.StandardOutput.Read()) >= 0)
                    {
                        output.Append((char)c);
                        if (c >= '0' && c <= '9') { digits.Append((char)c); continue; }
                        if (c == '%' && digits.Length > 0 && digits.Length < 4 && progress != null) progress(int.Parse(digits.ToString()), null);
                        digits.Length = 0;
                    }
                    process.WaitForExit();
                    return new RunOutput { ExitCode = process.ExitCode, Output = output.ToString(), Errors = errors.Result, Cancelled = token.IsCancellationRequested };
                }
            });
        }
    }
}
