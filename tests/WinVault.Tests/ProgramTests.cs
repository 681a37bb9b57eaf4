/*
 * Runs Program.Main with command-line arguments against scratch folders and archives, then checks
 * the exit code and the files, listings or registry keys it leaves behind. Main hands the
 * arguments to Ui.Run along with step lambdas that act on whatever window the program shows, and
 * Listing reads an archive back through SevenZipRunner. Each step returns true only after it has
 * acted on a form, usually closing it with Close. Dialog answers and collected messages come from
 * Ui.Answer and Ui.Message, and they are passed in the order the program shows its windows.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace ArchiveTools.Tests
{
    /// <summary>
    /// The command-line jobs, each run through Program.Main. The verbs are the string table's
    /// markers, as the stand-in gives them.
    /// </summary>
    public class ProgramTests
    {
        private static int Main(string[] args, params System.Func<System.Windows.Forms.Form, bool>[] steps)
        {
            // Program.Main runs inside Ui.Run, so any form it opens reaches the steps while the
            // run is still going.
            return Ui.Run(() => Program.Main(args), steps);
        }

        private static List<string> Listing(string archive, string password = "")
        {
            // Result blocks until the async listing finishes, which keeps each test synchronous.
            OperationResult result = new SevenZipRunner().ListAsync(archive, password).Result;
            Assert.True(result.Success, result.Message + result.Details);
            // Backslashes become forward slashes so that expected paths can be written one way on
            // every run.
            return result.Entries.Select(e => e.Path.Replace('\\', '/')).ToList();
        }

        [Fact]
        public void StartOpensTheWindowEmptyOrListingTheGivenArchive()
        {
            using (Scratch s = new Scratch())
            {
                string zip = s.SampleZip();
                string[] rows = null;
                Assert.Equal(0, Main(new string[0], f => f is MainForm && Close(f)));
                // Because of the short-circuiting &&, the form is closed only after the list holds
                // at least one row, so rows keeps the first non-empty snapshot.
                Assert.Equal(0, Main(new[] { zip }, f => f is MainForm && (rows = Ui.Field<VaultListView>(f, "list").Items.Cast<System.Windows.Forms.ListViewItem>().Select(i => i.Text).ToArray()).Length > 0 && Close(f)));
                // Only top-level rows show: the folder docs and the file top.txt, not the files
                // nested under docs.
                Assert.Equal(new[] { "docs", "top.txt" }, rows);
            }
        }

        [Fact]
        public void CompressVerbPutsTheArchiveBesideTheSources()
        {
            using (Scratch s = new Scratch())
            {
                string a = s.File("a.txt", "aaa"), b = s.File("b.txt", "bbb");
                Assert.Equal(0, Main(new[] { "[553]", a, b }));
                // The archive is named after the scratch folder itself and sits inside it, beside
                // a.txt and b.txt.
                string archive = Path.Combine(s.Dir, Path.GetFileName(s.Dir) + "[188][71]");
                Assert.Equal(new[] { "a.txt", "b.txt" }, Listing(archive).OrderBy(p => p));
            }
        }

        [Fact]
        public void ListFileRunsTheBestCompressionVerbAndIsUsedOnce()
        {
            using (Scratch s = new Scratch())
            {
                string a = s.File("a.txt", new string('x', 5000));
                // The list file holds one path followed by two blank lines, so the run has to get
                // past the empty entries.
                string list = s.File("items.txt", a + "\n\n");
                Assert.Equal(0, Main(new[] { "[548]", "[554]", list }));
                // With a single source, the archive takes that file's base name, a, rather than
                // the folder's name.
                Assert.Equal(new[] { "a.txt" }, Listing(Path.Combine(s.Dir, "a[188][81]")));
                // The list file is gone after the run, so it is consumed once it has been read.
                Assert.False(File.Exists(list));
            }
        }

        [Fact]
        public void CompressDialogVerbOpensTheWindowAndListsTheNewArchive()
        {
            using (Scratch s = new Scratch())
            {
                string a = s.File("a.txt", "aaa");
                string output = Path.Combine(s.Dir, "made.zip");
                int rows = 0;
                int code = Main(new[] { "[555]", a },
                    Ui.Answer<ArchiveBuilderForm>("[179]", output),
                    f => f is MainForm && (rows = Ui.Field<VaultListView>(f, "list").Items.Count) > 0 && Close(f));
                Assert.Equal(0, code);
                Assert.Equal(1, rows);
                Assert.Equal(new[] { "a.txt" }, Listing(output));
            }
        }

        private static bool Close(System.Windows.Forms.Form form)
        {
            form.Close();
            return true;
        }

        [Fact]
        public void ExtractHereVerbWritesBesideTheArchive()
        {
            using (Scratch s = new Scratch())
            {
                string zip = s.SampleZip();
                // The sample sources are deleted first, so any docs or top.txt found afterwards
                // must have come from extraction.
                Directory.Delete(Path.Combine(s.Dir, "docs"), true);
                File.Delete(Path.Combine(s.Dir, "top.txt"));
                Assert.Equal(0, Main(new[] { "[549]", zip }));
                Assert.Equal("two two", File.ReadAllText(Path.Combine(s.Dir, "docs/deep/two.md")));
            }
        }

        [Fact]
        public void ExtractToFolderVerbWritesIntoTheArchivesOwnSubfolder()
        {
            using (Scratch s = new Scratch())
            {
                string zip = s.SampleZip("pack.zip");
                string list = s.File("list", zip);
                // The zip is given through a list file here, not passed directly as an argument.
                Assert.Equal(0, Main(new[] { "[548]", "[550]", list }));
                // Files land in a folder named after the archive without its extension: pack.zip
                // gives pack.
                Assert.Equal("top", File.ReadAllText(Path.Combine(s.Dir, "pack", "top.txt")));
            }
        }

        [Fact]
        public void ExtractWithOptionsVerbUsesTheChosenDestination()
        {
            using (Scratch s = new Scratch())
            {
                string zip = s.SampleZip();
                string dest = Path.Combine(s.Dir, "chosen");
                Assert.Equal(0, Main(new[] { "[551]", zip }, Ui.Answer<ExtractOptionsForm>("[149]", dest)));
                // The chosen destination still gets a subfolder named after the archive, sample.
                Assert.Equal("one", File.ReadAllText(Path.Combine(dest, "sample", "docs", "one.txt")));
            }
        }

        [Fact]
        public void TestVerbReportsAnIntactArchive()
        {
            using (Scratch s = new Scratch())
            {
                string zip = s.SampleZip();
                List<string> seen = new List<string>();
                Assert.Equal(0, Main(new[] { "[552]", zip }, Ui.Message("OK", seen)));
                // Single also checks that exactly one message box appeared.
                Assert.Contains("[261]", seen.Single());
            }
        }

        [Fact]
        public void TestVerbReportsADamagedArchive()
        {
            using (Scratch s = new Scratch())
            {
                s.File("t.txt", "hello world");
                // The -mx0 switch stores t.txt uncompressed, so its text can be found as plain
                // bytes.
                string zip = s.Archive("bad.zip", "-mx0", "t.txt");
                byte[] bytes = File.ReadAllBytes(zip);
                // XOR with 0xFF flips every bit of the first byte of the stored text, so the
                // content no longer matches the archive's own check.
                bytes[System.Text.Encoding.ASCII.GetString(bytes).IndexOf("hello")] ^= 0xFF;
                File.WriteAllBytes(zip, bytes);
                List<string> seen = new List<string>();
                // A damaged archive makes Main return 1 while still reporting through one message.
                Assert.Equal(1, Main(new[] { "[552]", zip }, Ui.Message("OK", seen)));
                Assert.Contains("[259]", seen.Single());
            }
        }

        [Fact]
        public void ShellIntegrationIsAddedAndRemoved()
        {
            // This test writes under the current user's registry hive rather than a scratch
            // folder, and its second run takes the key away again.
            Assert.Equal(0, Main(new[] { "[225]" }));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("[293]WinVault.Archive"))
                Assert.NotNull(key);
            Assert.Equal(0, Main(new[] { "[232]" }));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("[293]WinVault.Archive"))
                Assert.Null(key);
        }

        [Fact]
        public void EncryptedNamesAskForThePasswordUntilTheRightOne()
        {
            using (Scratch s = new Scratch())
            {
                s.File("secret/plan.txt", "the plan");
                // The -mhe=on switch encrypts the headers as well, so even entry names cannot be
                // read without the password.
                string archive = s.Archive("locked.7z", "-psecret -mhe=on", "secret");
                // The first prompt gets a wrong password and the second gets the right one, so a
                // failed attempt brings the prompt back.
                Assert.Equal(0, Main(new[] { "[550]", archive },
                    Ui.Answer<PasswordPromptForm>("[133]", "wrong"),
                    Ui.Answer<PasswordPromptForm>("[133]", "secret")));
                Assert.Equal("the plan", File.ReadAllText(Path.Combine(s.Dir, "locked", "secret", "plan.txt")));
            }
        }

        [Fact]
        public void WrongZipPasswordFailsCleanly()
        {
            using (Scratch s = new Scratch())
            {
                string zip = s.SampleZip("locked.zip", "-pabc");
                string dest = Path.Combine(s.Dir, "out");
                Assert.Equal(1, Main(new[] { "[551]", zip },
                    Ui.Answer<ExtractOptionsForm>("[149]", dest),
                    Ui.Answer<PasswordPromptForm>("[133]", "wrong"),
                    Ui.Answer<PasswordPromptForm>("[134]")));
                // Passes when the destination is either missing or holds no files at any depth.
                Assert.False(Directory.Exists(dest) && Directory.EnumerateFiles(dest, "*", SearchOption.AllDirectories).Any());
            }
        }
    }
}
