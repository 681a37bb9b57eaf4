/*
 * Drives SevenZipRunner directly through its async extract, create and list calls and checks the
 * OperationResult each one returns: Success, HasWarnings, Cancelled, Message, Details and
 * OutputPath. Each test builds its inputs inside a disposable Scratch directory, so files written
 * by one test never reach another. The calls block on their tasks with GetAwaiter().GetResult(),
 * which rethrows a failure as is rather than wrapped in an AggregateException. One test first
 * fills CompressOptions through ArchiveBuilderForm's controls and then hands those options back to
 * the engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ArchiveTools.Tests
{
    /// <summary>The engine's result contract and the options it maps onto 7-Zip.</summary>
    public class EngineTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for every test, so each test gets its own
        /// runner.
        /// </summary>
        private readonly SevenZipRunner engine = new SevenZipRunner();

        /// <summary>
        /// Synchronous wrapper for extraction. It passes no progress callback and a token that
        /// never cancels, so a test reads the finished result in one line; entries defaults to null
        /// and is passed on unchanged.
        /// </summary>
        private OperationResult Extract(string archive, ExtractOptions options, IList<string> entries = null)
        {
            return engine.ExtractAsync(archive, options, entries, null, CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// An empty password and a wrong one must both come back as a warning rather than a
        /// success, and must leave the destination folder uncreated; only the right password then
        /// extracts.
        /// </summary>
        [Fact]
        public void PasswordMissingOrWrongAsksForOneAndWritesNothing()
        {
            using (Scratch s = new Scratch())
            {
                string zip = s.SampleZip("locked.zip", "-pabc");
                string dest = Path.Combine(s.Dir, "out");
                // Both bad passwords use the same dest, so the second pass also proves the first
                // one left nothing behind.
                foreach (string password in new[] { string.Empty, "wrong" })
                {
                    OperationResult result = Extract(zip, new ExtractOptions { DestinationFolder = dest, MergeIntoOne = true, Overwrite = OverwriteMode.Replace, Password = password });
                    // result.Message is the assertion's user message, so a failing run shows what
                    // the engine reported.
                    Assert.True(result.HasWarnings && !result.Success, result.Message);
                    Assert.False(Directory.Exists(dest));
                }
                OperationResult right = Extract(zip, new ExtractOptions { DestinationFolder = dest, MergeIntoOne = true, Overwrite = OverwriteMode.Replace, Password = "abc" });
                Assert.True(right.Success);
                // With MergeIntoOne the output path is the destination itself, not a subfolder
                // under it.
                Assert.Equal(dest, right.OutputPath);
                Assert.Equal("top", File.ReadAllText(Path.Combine(dest, "top.txt")));
            }
        }

        /// <summary>
        /// Cancelling from inside the progress callback must stop the running compression and
        /// report Cancelled, with Success false.
        /// </summary>
        [Fact]
        public void CancellationEndsSevenZipAndSaysCancelled()
        {
            using (Scratch s = new Scratch())
            {
                // 40 MiB of seeded random bytes barely compresses at level 9, which gives the job
                // time to report progress between 0 and 100 before it could finish.
                byte[] noise = new byte[40 * 1024 * 1024];
                new Random(7).NextBytes(noise);
                File.WriteAllBytes(Path.Combine(s.Dir, "noise.bin"), noise);
                CancellationTokenSource cts = new CancellationTokenSource();
                List<int> seen = new List<int>();
                CompressOptions options = new CompressOptions { OutputPath = Path.Combine(s.Dir, "noise.7z"), CompressionLevel = 9 };
                OperationResult result = engine.CreateAsync(new List<string> { Path.Combine(s.Dir, "noise.bin") }, options, delegate(int pct, string msg)
                {
                    // The callback can run on another thread than the test, so every add takes the
                    // list's lock.
                    lock (seen) seen.Add(pct);
                    // The first report above zero cancels; any later reports are still recorded.
                    if (pct > 0) cts.Cancel();
                }, cts.Token).GetAwaiter().GetResult();
                Assert.True(result.Cancelled && !result.Success);
                // Proves the cancel came mid-run: at least one reported value lay strictly between
                // 0 and 100.
                Assert.Contains(seen, pct => pct > 0 && pct < 100);
            }
        }

        [Fact]
        public void FailureCarriesSevenZipsErrorText()
        {
            using (Scratch s = new Scratch())
            {
                // A text file named like a zip fails outright, with neither a warning nor a
                // cancellation, and the Details text names the archive file.
                OperationResult result = Extract(s.File("plain.zip", "not an archive"), new ExtractOptions { DestinationFolder = s.Dir });
                Assert.False(result.Success || result.HasWarnings || result.Cancelled);
                Assert.Contains("plain.zip", result.Details);
            }
        }

        [Fact]
        public void SubfolderIsNamedAfterTheArchiveAndMergeWritesStraightIn()
        {
            using (Scratch s = new Scratch())
            {
                string zip = s.SampleZip("My Pack.zip");
                string dest = Path.Combine(s.Dir, "dest");
                // CreateSubfolder names the folder after the archive without its extension and
                // keeps the space: My Pack.zip goes to dest/My Pack.
                Assert.Equal(Path.Combine(dest, "My Pack"), Extract(zip, new ExtractOptions { DestinationFolder = dest, CreateSubfolder = true }).OutputPath);
                Assert.True(File.Exists(Path.Combine(dest, "My Pack", "top.txt")));
                // Adding MergeIntoOne overrides the subfolder, so the same archive is written
                // straight into dest.
                Assert.Equal(dest, Extract(zip, new ExtractOptions { DestinationFolder = dest, CreateSubfolder = true, MergeIntoOne = true }).OutputPath);
                Assert.True(File.Exists(Path.Combine(dest, "top.txt")));
            }
        }

        [Fact]
        public void ReplaceAndSkipDecideWhatHappensToExistingFiles()
        {
            using (Scratch s = new Scratch())
            {
                string zip = s.SampleZip();
                string top = Path.Combine(s.Dir, "top.txt");
                // The sample's source files sit in s.Dir, so extracting there collides with them;
                // top.txt is first set to mine, Skip keeps it, and Replace restores the archive's
                // text.
                File.WriteAllText(top, "mine");
                Extract(zip, new ExtractOptions { DestinationFolder = s.Dir, MergeIntoOne = true, Overwrite = OverwriteMode.Skip });
                Assert.Equal("mine", File.ReadAllText(top));
                Extract(zip, new ExtractOptions { DestinationFolder = s.Dir, MergeIntoOne = true, Overwrite = OverwriteMode.Replace });
                Assert.Equal("top", File.ReadAllText(top));
            }
        }

        /// <summary>
        /// No Overwrite mode is set, so the engine must ask before writing. Answering No keeps
        /// every existing file and still writes the one file that is missing.
        /// </summary>
        [Fact]
        public void PromptAsksOnceBeforeWritingAndNoSkips()
        {
            using (Scratch s = new Scratch())
            {
                string zip = s.SampleZip();
                File.WriteAllText(Path.Combine(s.Dir, "top.txt"), "mine");
                File.WriteAllText(Path.Combine(s.Dir, "docs", "one.txt"), "mine too");
                // Removing two.md leaves one entry with no file in its way, which shows that No
                // skips only the collisions.
                File.Delete(Path.Combine(s.Dir, "docs", "deep", "two.md"));
                List<string> seen = new List<string>();
                Ui.Run(() =>
                {
                    Task<OperationResult> run = engine.ExtractAsync(zip, new ExtractOptions { DestinationFolder = s.Dir, MergeIntoOne = true }, null, null, CancellationToken.None);
                    // run.Result is read only after the task has completed, so that read never
                    // blocks.
                    Ui.WaitFor(() => run.IsCompleted);
                    return run.Result;
                }, Ui.Message("No", seen));
                // Exactly one prompt appears, and it counts both collisions: top.txt and
                // docs/one.txt.
                Assert.Contains("2 file(s) already exist", seen.Single());
                Assert.Equal("mine", File.ReadAllText(Path.Combine(s.Dir, "top.txt")));
                Assert.Equal("two two", File.ReadAllText(Path.Combine(s.Dir, "docs", "deep", "two.md")));
            }
        }

        [Fact]
        public void ExcludedNamesAreLeftOut()
        {
            using (Scratch s = new Scratch())
            {
                string zip = s.SampleZip();
                string dest = Path.Combine(s.Dir, "dest");
                // Exclusion matches the file name alone: two.md is left out although it lies two
                // folders deep, while docs/one.txt is still written.
                Extract(zip, new ExtractOptions { DestinationFolder = dest, MergeIntoOne = true, ExcludedNames = new List<string> { "two.md" } });
                Assert.True(File.Exists(Path.Combine(dest, "docs", "one.txt")));
                Assert.False(File.Exists(Path.Combine(dest, "docs", "deep", "two.md")));
            }
        }

        /// <summary>
        /// Sets ArchiveBuilderForm's controls, reads form.Options, then creates the archive with
        /// those options to check that names are encrypted and that the source file is kept.
        /// </summary>
        [Fact]
        public void BuilderEncryptNamesAndSplitBoxesSetTheirOwnOptionsAndDeleteNoSource()
        {
            using (Scratch s = new Scratch())
            {
                string source = s.File("plan.txt", "plan");
                CompressOptions options = Ui.Run(() =>
                {
                    using (ArchiveBuilderForm form = new ArchiveBuilderForm(new List<string> { source }, Path.Combine(s.Dir, "out.7z"), false, true, ThemePalette.Dark()))
                    {
                        form.Show();
                        // Controls are found by their order in the form, so reordering the form's
                        // controls changes which option each of these lines sets.
                        Ui.All<ComboBox>(form).First().SelectedIndex = 1;
                        Ui.All<ComboBox>(form).ElementAt(2).SelectedIndex = 1;
                        Ui.All<TextBox>(form).Last().Text = "pw";
                        Ui.All<CheckBox>(form).Single().Checked = true;
                        // Clicking the button with this text fills form.Options before the using
                        // block disposes the form.
                        Ui.All<Button>(form).First(b => b.Text == "[179]").PerformClick();
                        return form.Options;
                    }
                });
                // The split box sets the volume size, not the comment.
                Assert.Equal(StringTable.GetString(183), options.VolumeSize);
                Assert.Equal(string.Empty, options.Comment);
                OperationResult made = engine.CreateAsync(new List<string> { source }, options, null, CancellationToken.None).GetAwaiter().GetResult();
                Assert.True(made.Success, made.Details);
                // A listing with no password only warns, which shows the file names themselves are
                // encrypted; with pw the listing succeeds.
                Assert.True(engine.ListAsync(options.OutputPath, string.Empty).GetAwaiter().GetResult().HasWarnings);
                Assert.True(engine.ListAsync(options.OutputPath, "pw").GetAwaiter().GetResult().Success);
                // Creating the archive must neither delete nor move the source.
                Assert.True(File.Exists(source));
            }
        }

        [Fact]
        public void VolumeSizeSplitsTheArchive()
        {
            using (Scratch s = new Scratch())
            {
                byte[] noise = new byte[5000];
                new Random(3).NextBytes(noise);
                File.WriteAllBytes(Path.Combine(s.Dir, "noise.bin"), noise);
                // 2k volumes hold 2048 bytes each, and 5000 random bytes barely compress, so about
                // 5000 / 2048 ≈ 2.4 volumes are needed and a third part, .003, must exist.
                CompressOptions options = new CompressOptions { OutputPath = Path.Combine(s.Dir, "parts.zip"), VolumeSize = "2k" };
                Assert.True(engine.CreateAsync(new List<string> { Path.Combine(s.Dir, "noise.bin") }, options, null, CancellationToken.None).GetAwaiter().GetResult().Success);
                Assert.True(File.Exists(options.OutputPath + ".003"));
            }
        }
    }
}
