/*
 * Drives a real MainForm through its toolbar, menus and list as a user would, and checks the
 * files, registry keys, settings and dialogs each action leaves behind. Private fields of the form
 * are read by name through Ui.Field, so renaming list, lblStatus, toolbar, menu or mnuRecent
 * breaks these tests. Every test body runs inside Ui.Run, and the functions passed after the body
 * answer or inspect the dialogs that the action opens. FileDialog shows their shape: such a
 * function returns false to pass a form on and true once it has handled it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ArchiveTools.Tests
{
    /// <summary>The main window's jobs, each through MainForm as Program.Main creates it.</summary>
    public class MainFormTests
    {
        /// <summary>
        /// Shows the form for an archive and waits until the list has at least one row, so callers
        /// never read an unfilled list; an archive without entries gives no row to wait for.
        /// </summary>
        private static MainForm Open(string archive)
        {
            MainForm form = new MainForm(archive);
            form.Show();
            Ui.WaitFor(() => List(form).Items.Count > 0);
            return form;
        }

        /// <summary>
        /// Reads the private field named list, so the tests depend on that exact name.
        /// </summary>
        private static VaultListView List(MainForm form)
        {
            return Ui.Field<VaultListView>(form, "list");
        }

        /// <summary>
        /// Row texts in display order; in a subfolder the asserts expect .. first, then folders,
        /// then files.
        /// </summary>
        private static string[] Rows(MainForm form)
        {
            return List(form).Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
        }

        /// <summary>
        /// Selects exactly the named row and clears every other; a name with no row leaves nothing
        /// selected, which the delete test relies on.
        /// </summary>
        private static void Select(MainForm form, string name)
        {
            foreach (ListViewItem item in List(form).Items) item.Selected = item.Text == name;
        }

        /// <summary>
        /// Double-clicking the selected row enters a folder, goes up from .., or views a file.
        /// </summary>
        private static void Enter(MainForm form, string name)
        {
            Select(form, name);
            Ui.DoubleClick(List(form));
        }

        private static string Status(MainForm form)
        {
            return Ui.Field<ToolStripStatusLabel>(form, "lblStatus").Text;
        }

        [Fact]
        public void ToolbarHasAnIconButtonForEachKindOnPaletteStrips()
        {
            string[] kinds = Ui.Run(() =>
            {
                // The form is built but never shown, and disposing it ends it; toolbar items are
                // checked for a PaletteToolStripRenderer, an image on each, and this exact order
                // of names.
                using (MainForm form = new MainForm(null))
                {
                    ToolStrip toolbar = Ui.Field<ToolStrip>(form, "toolbar");
                    Assert.IsType<PaletteToolStripRenderer>(toolbar.Renderer);
                    Assert.All(toolbar.Items.Cast<ToolStripItem>(), item => Assert.NotNull(item.Image));
                    return toolbar.Items.Cast<ToolStripItem>().Select(i => i.Name).ToArray();
                }
            });
            Assert.Equal(new[] { "open", "add", "extract", "extract_here", "test", "view", "delete", "convert", "info", "integrate", "theme" }, kinds);
        }

        [Fact]
        public void BrowsingShowsOneFolderWithAnUpRowAndCounts()
        {
            using (Scratch s = new Scratch())
            {
                string zip = s.SampleZip();
                Ui.Run(() =>
                {
                    MainForm form = Open(zip);
                    // Only the current folder's direct children are listed: at the root, docs is
                    // one row and its contents stay hidden.
                    Assert.Equal(new[] { "docs", "top.txt" }, Rows(form));
                    Enter(form, "docs");
                    Assert.Equal(new[] { "..", "deep", "one.txt" }, Rows(form));
                    // Inside a folder the first row is always the up row, checked here by its
                    // image key.
                    Assert.Equal("[342]", List(form).Items[0].ImageKey);
                    // The counts leave out the .. row: one folder, deep, and one file, one.txt.
                    Assert.StartsWith("/docs/  —  1 folder(s), 1 file(s)", Status(form));
                    Enter(form, "..");
                    Assert.Equal(new[] { "docs", "top.txt" }, Rows(form));
                    form.Close();
                    return 0;
                });
            }
        }

        [Fact]
        public void FoldersWithoutEntriesOfTheirOwnAreShownFromTheirPaths()
        {
            using (Scratch s = new Scratch())
            {
                s.File("a/b/c.txt", "c");
                // The zip is made from the file path a/b/c.txt alone, yet a and a/b must still
                // appear as folders the user can enter.
                string zip = s.Archive("flat.zip", string.Empty, "a/b/c.txt");
                Ui.Run(() =>
                {
                    MainForm form = Open(zip);
                    Assert.Equal(new[] { "a" }, Rows(form));
                    Enter(form, "a");
                    Enter(form, "b");
                    Assert.Equal(new[] { "..", "c.txt" }, Rows(form));
                    form.Close();
                    return 0;
                });
            }
        }

        /// <summary>
        /// Opening an archive with encrypted names asks for a password; a wrong answer brings the
        /// prompt back, and the right one is kept and offered again as the last text box of the
        /// extract options form.
        /// </summary>
        [Fact]
        public void OpeningKeepsTheListPasswordAndTheRecentFile()
        {
            using (Scratch s = new Scratch())
            {
                s.File("secret/plan.txt", "the plan");
                // -p sets the password and -mhe=on encrypts the headers, so even listing the
                // archive needs the password.
                string archive = s.Archive("locked.7z", "-psecret -mhe=on", "secret");
                string kept = null;
                Ui.Run(() =>
                {
                    MainForm form = Open(archive);
                    Ui.Click(form, "extract");
                    form.Close();
                    return 0;
                },
                    Ui.Answer<PasswordPromptForm>("[133]", "wrong"),
                    Ui.Answer<PasswordPromptForm>("[133]", "secret"),
                    Ui.Inspect<ExtractOptionsForm>(f => kept = Ui.All<TextBox>(f).Last().Text));
                Assert.Equal("secret", kept);
                // A successful open puts the archive first in AppSettings.RecentFiles.
                Assert.Equal(archive, AppSettings.RecentFiles[0]);
            }
        }

        [Fact]
        public void OpenDialogAndRecentFilesMenuOpenArchives()
        {
            using (Scratch s = new Scratch())
            {
                string first = s.SampleZip("first.zip");
                s.File("other.txt", "other");
                string second = s.Archive("second.zip", string.Empty, "other.txt");
                Ui.Run(() =>
                {
                    MainForm form = Open(first);
                    Ui.Click(form, "open");
                    // The open button answers its file dialog with the second archive, and the
                    // list is swapped for that archive's single row.
                    Ui.WaitFor(() => Rows(form).SequenceEqual(new[] { "other.txt" }));
                    // Newest first: the archive opened second sits ahead of the first.
                    Assert.Equal(new[] { second, first }, AppSettings.RecentFiles.Take(2));
                    ToolStripMenuItem file = (ToolStripMenuItem)Ui.Field<MenuStrip>(form, "menu").Items[0];
                    // The recent entry is clicked with the File menu dropped down, as a user
                    // reaches it, and the menu is closed afterwards.
                    file.ShowDropDown();
                    ToolStripMenuItem recent = Ui.Field<ToolStripMenuItem>(form, "mnuRecent");
                    recent.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == first).PerformClick();
                    file.HideDropDown();
                    Ui.WaitFor(() => Rows(form).Contains("top.txt"));
                    form.Close();
                    return 0;
                }, FileDialog(second));
            }
        }

        [Fact]
        public void AddMakesAnArchiveOfTheSourcesAndOpensIt()
        {
            using (Scratch s = new Scratch())
            {
                string source = s.File("notes.txt", "notes");
                string output = Path.Combine(s.Dir, "new.zip");
                string[] rows = Ui.Run(() =>
                {
                    // Add starts from an empty window; the handlers below set the builder's output
                    // path, pick the source through the file dialog, and confirm, after which the
                    // new archive is opened in the list.
                    MainForm form = new MainForm(null);
                    form.Show();
                    Ui.Click(form, "add");
                    Ui.WaitFor(() => List(form).Items.Count > 0);
                    string[] shown = Rows(form);
                    form.Close();
                    return shown;
                },
                    Ui.Answer<ArchiveBuilderForm>("[153]", output),
                    FileDialog(source),
                    Ui.Answer<ArchiveBuilderForm>("[179]"));
                Assert.Equal(new[] { "notes.txt" }, rows);
            }
        }

        /// <summary>Answers Mono's own file dialog with a path.</summary>
        private static Func<Form, bool> FileDialog(string path)
        {
            return delegate(Form form)
            {
                // The builder also holds an editable combo box, so it is passed on explicitly, as
                // is any form without one; otherwise the path is typed into the last editable
                // combo box.
                ComboBox name = Ui.All<ComboBox>(form).LastOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                if (form is ArchiveBuilderForm || name == null) return false;
                name.Text = path;
                // Ampersands mark mnemonic keys in WinForms button text, so removing them lets
                // both &Open and Open match.
                Ui.All<Button>(form).First(b => b.Text.Replace("&", string.Empty) == "Open").PerformClick();
                return true;
            };
        }

        [Fact]
        public void ExtractWritesTheSelectionOnly()
        {
            using (Scratch s = new Scratch())
            {
                string zip = s.SampleZip();
                string dest = Path.Combine(s.Dir, "out");
                string title = null;
                Ui.Run(() =>
                {
                    MainForm form = Open(zip);
                    // Selecting the docs folder and extracting writes its whole subtree,
                    // deep/two.md included, and nothing outside it.
                    Select(form, "docs");
                    Ui.Click(form, "extract");
                    form.Close();
                    return 0;
                },
                    f => f is ExtractOptionsForm && (title = f.Text) != null && Ui.Answer<ExtractOptionsForm>("[149]", dest)(f));
                Assert.Equal("[135]", title);
                Assert.Equal("two two", File.ReadAllText(Path.Combine(dest, "docs", "deep", "two.md")));
                Assert.False(File.Exists(Path.Combine(dest, "top.txt")));
            }
        }

        [Fact]
        public void ExtractHereAndTestRunLikeTheirVerbs()
        {
            using (Scratch s = new Scratch())
            {
                string zip = s.SampleZip();
                // The sample's source files are removed first, so extract_here must write top.txt
                // back beside the archive; test then reports in one message box, answered OK.
                File.Delete(Path.Combine(s.Dir, "top.txt"));
                Directory.Delete(Path.Combine(s.Dir, "docs"), true);
                List<string> seen = new List<string>();
                Ui.Run(() =>
                {
                    MainForm form = Open(zip);
                    Ui.Click(form, "extract_here");
                    Ui.Click(form, "test");
                    form.Close();
                    return 0;
                }, Ui.Message("OK", seen));
                Assert.Equal("top", File.ReadAllText(Path.Combine(s.Dir, "top.txt")));
                Assert.Contains("[261]", seen.Single());
            }
        }

        [Fact]
        public void ViewExtractsTheFileAndShowsAFailureToLaunchIt()
        {
            using (Scratch s = new Scratch())
            {
                string zip = s.SampleZip();
                DateTime start = DateTime.Now;
                List<string> seen = new List<string>();
                Ui.Run(() =>
                {
                    MainForm form = Open(zip);
                    Enter(form, "docs");
                    // Double-clicking a file extracts it under a new WinVault- folder in the temp
                    // path and tries to launch it; a launch failure comes back as a message naming
                    // the file.
                    Enter(form, "one.txt");
                    form.Close();
                    return 0;
                }, Ui.Message("OK", seen));
                // Mono finds no program to open a text file with on this machine.
                Assert.Contains("Could not open one.txt", seen.Single());
                // Temp folders are filtered by creation time with a second of slack, so ones left
                // from earlier runs do not match; Single demands exactly one that holds
                // docs/one.txt.
                string viewed = new DirectoryInfo(Path.GetTempPath()).GetDirectories("WinVault-*")
                    .Where(d => d.CreationTime >= start.AddSeconds(-1))
                    .Select(d => Path.Combine(d.FullName, "docs", "one.txt")).Single(File.Exists);
                Assert.Equal("one", File.ReadAllText(viewed));
            }
        }

        [Fact]
        public void DeleteRemovesTheSelectedEntriesAfterConfirmation()
        {
            using (Scratch s = new Scratch())
            {
                string zip = s.SampleZip();
                List<string> seen = new List<string>();
                string[] rows = Ui.Run(() =>
                {
                    MainForm form = Open(zip);
                    // No row has this text, so the first Delete runs with nothing selected and
                    // only warns.
                    Select(form, "nothing");
                    Ui.Click(form, "delete");
                    Select(form, "top.txt");
                    Ui.Click(form, "delete");
                    // After Yes confirms, the rewritten archive is listed again one row shorter,
                    // leaving docs alone.
                    Ui.WaitFor(() => Rows(form).Length == 1);
                    string[] shown = Rows(form);
                    form.Close();
                    return shown;
                }, Ui.Message("OK", seen), Ui.Message("Yes", seen));
                Assert.Equal(new[] { "docs" }, rows);
                Assert.Contains("Select the entries", seen[0]);
            }
        }

        [Fact]
        public void DeleteIsRefusedForAFormatThatCannotBeWritten()
        {
            using (Scratch s = new Scratch())
            {
                s.File("log.txt", "log");
                // Deleting from a gzip file must be refused with a message, and a fresh listing
                // afterwards still finds its one entry.
                string gz = s.Archive("log.txt.gz", "-tgzip", "log.txt");
                List<string> seen = new List<string>();
                Ui.Run(() =>
                {
                    MainForm form = Open(gz);
                    Select(form, "log.txt");
                    Ui.Click(form, "delete");
                    form.Close();
                    return 0;
                }, Ui.Message("OK", seen));
                Assert.Contains("only be deleted from zip, 7z and tar", seen.Single());
                Assert.True(new SevenZipRunner().ListAsync(gz, string.Empty).Result.Entries.Count == 1);
            }
        }

        [Fact]
        public void ConvertWritesTheWholeArchiveInANewOne()
        {
            using (Scratch s = new Scratch())
            {
                string zip = s.SampleZip();
                string output = Path.Combine(s.Dir, "converted.7z");
                Ui.Run(() =>
                {
                    MainForm form = Open(zip);
                    Ui.Click(form, "convert");
                    form.Close();
                    return 0;
                }, Ui.Answer<ArchiveBuilderForm>("[178]", output));
                OperationResult listing = new SevenZipRunner().ListAsync(output, string.Empty).Result;
                // The listing's Message holds the format name, and paths are sorted ordinally so
                // the comparison does not depend on the order they are listed in.
                Assert.Equal("7z", listing.Message);
                Assert.Equal(new[] { "docs", "docs/deep", "docs/deep/two.md", "docs/one.txt", "top.txt" }, listing.Entries.Select(e => e.Path).OrderBy(p => p, StringComparer.Ordinal));
            }
        }

        /// <summary>
        /// Opens the archive, clicks info, and reads the dialog's single panel as pairs of labels,
        /// a caption ending in a colon and then its value; handlers in before run ahead of the
        /// inspector, for example to answer a password prompt.
        /// </summary>
        private static Dictionary<string, string> InfoRows(string archive, params Func<Form, bool>[] before)
        {
            Dictionary<string, string> rows = new Dictionary<string, string>();
            Ui.Run(() =>
            {
                MainForm form = Open(archive);
                Ui.Click(form, "info");
                form.Close();
                return 0;
            }, before.Concat(new[]
            {
                Ui.Inspect<ArchiveInfoDialog>(f =>
                {
                    List<Label> labels = Ui.All<Label>(f.Controls.OfType<Panel>().Single()).ToList();
                    // For example, the labels Format: and zip  (standard) become rows["Format"] =
                    // zip  (standard).
                    for (int i = 0; i < labels.Count; i += 2) rows[labels[i].Text.TrimEnd(':')] = labels[i + 1].Text;
                })
            }).ToArray());
            return rows;
        }

        [Fact]
        public void InfoShowsTheTrueFiguresOfTheOpenArchive()
        {
            using (Scratch s = new Scratch())
            {
                s.File("big/a.txt", new string('a', 3000));
                s.File("big/b.txt", new string('b', 3000));
                string zip = s.Archive("big.zip", string.Empty, "big/a.txt", "big/b.txt");
                Dictionary<string, string> rows = InfoRows(zip);
                Assert.Equal("zip  (standard)", rows["Format"]);
                // The two files count as files and big as the one folder.
                Assert.Equal("2 files, 1 folders", rows["Files / folders"]);
                Assert.Equal(FileKinds.FormatSize(6000), rows["Original size"]);
                Assert.Equal(FileKinds.FormatSize(new FileInfo(zip).Length), rows["Archive size"]);
                Assert.NotEqual(rows["Original size"], rows["Archive size"]);
                // Ratio is one minus the archive size over the original size, as a percent with at
                // most one decimal: a 300-byte archive against 6000 bytes gives (1 − 0.05) × 100 =
                // 95 %.
                Assert.Equal(string.Format("{0:0.#} %", (1.0 - new FileInfo(zip).Length / 6000.0) * 100.0), rows["Ratio"]);
                Assert.Equal("All checksums verify", rows["Integrity"]);
            }
        }

        [Fact]
        public void InfoTellsAnEncryptedFileList()
        {
            using (Scratch s = new Scratch())
            {
                s.File("secret/plan.txt", "the plan");
                string archive = s.Archive("locked.7z", "-psecret -mhe=on", "secret");
                // With encrypted headers the prompt is answered before the dialog opens; Format
                // then notes the encrypted file list, and integrity still verifies.
                Dictionary<string, string> rows = InfoRows(archive, Ui.Answer<PasswordPromptForm>("[133]", "secret"));
                Assert.Equal("7z  (encrypted file LIST)", rows["Format"]);
                Assert.Equal("All checksums verify", rows["Integrity"]);
            }
        }

        [Fact]
        public void IntegrateAddsAndRemovesTheShellEntries()
        {
            // Clicking integrate twice toggles the shell entries: the first click must create the
            // key under HKEY_CURRENT_USER, and the second must remove it.
            bool added = false, removed = false;
            List<string> notes = new List<string>();
            // press wraps Ui.Answer for one button so that every ExplorerIntegrationDialog it
            // meets has its second label recorded before the button is pressed.
            Func<string, Func<Form, bool>> press = button => form =>
            {
                if (form is ExplorerIntegrationDialog) notes.Add(Ui.All<Label>(form).ElementAt(1).Text);
                return Ui.Answer<ExplorerIntegrationDialog>(button)(form);
            };
            Ui.Run(() =>
            {
                MainForm form = new MainForm(null);
                form.Show();
                Ui.Click(form, "integrate");
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("[293]WinVault.Archive")) added = key != null;
                Ui.Click(form, "integrate");
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("[293]WinVault.Archive")) removed = key == null;
                form.Close();
                return 0;
            },
                press("Add to Explorer right-click"), Ui.Message("OK"),
                press("Remove from Explorer right-click"), Ui.Message("OK"));
            Assert.True(added);
            Assert.True(removed);
            // The note tells the rights the program runs with, whether or not it is registered.
            bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            Assert.Equal(2, notes.Count);
            Assert.All(notes, n => Assert.Contains(admin ? "(Running as administrator" : "(Not running as administrator", n));
        }

        [Fact]
        public void ThemeSwitchesSavesAndRepaints()
        {
            // Theme is clicked twice, so the saved setting ends where it began; in between, the
            // form and the list must carry the other palette's colours.
            bool before = AppSettings.DarkMode;
            Ui.Run(() =>
            {
                MainForm form = new MainForm(null);
                form.Show();
                Ui.Click(form, "theme");
                ThemePalette other = before ? ThemePalette.Light() : ThemePalette.Dark();
                Assert.Equal(other.Background, form.BackColor);
                Assert.Equal(other.Surface, List(form).BackColor);
                Ui.Click(form, "theme");
                form.Close();
                return 0;
            });
            Assert.Equal(before, AppSettings.DarkMode);
            // The settings file under the user's application data folder must hold the line for
            // the restored value, which shows that each toggle is written to disk.
            string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "[181]", "[542]");
            Assert.Contains("[543]" + before, File.ReadAllLines(settings));
        }

        [Fact]
        public void VerificationReportNamesTheEngine()
        {
            string text = null;
            Ui.Run(() =>
            {
                MainForm form = new MainForm(null);
                form.Show();
                // The first item of the second menu opens the verification report, whose labels
                // must contain the runner's ExecutablePath after 7-Zip: .
                ToolStripMenuItem tools = (ToolStripMenuItem)Ui.Field<MenuStrip>(form, "menu").Items[1];
                tools.DropDownItems[0].PerformClick();
                form.Close();
                return 0;
            }, Ui.Inspect<VerificationReportForm>(f => text = string.Join("\n", Ui.All<Label>(f).Select(l => l.Text))));
            Assert.Contains("7-Zip: " + new SevenZipRunner().ExecutablePath, text);
        }
    }
}
