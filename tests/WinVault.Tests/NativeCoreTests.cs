/*
 * Calls NativeArchiveCore's static helpers directly: the guard that joins an entry name under an
 * extraction root, the stem that names a folder after an archive, the check for writable formats,
 * the SHA-256 helper and the executable seal. Guard and stem tests pass plain strings and touch no
 * disk; the rest use real files in a Scratch folder.
 */
using System;
using System.IO;
using Xunit;

namespace ArchiveTools.Tests
{
    /// <summary>The rules of the native core, through NativeArchiveCore.</summary>
    public class NativeCoreTests
    {
        [Fact]
        public void GuardJoinsEntriesUnderTheRootWithEitherSlash()
        {
            // Backslashes count as separators, and a trailing slash on the root is not doubled.
            Assert.Equal("/data/out/docs/a.txt", NativeArchiveCore.ResolveSafeEntryPath("/data/out/", "docs\\a.txt"));
            // Dot segments and repeated slashes are dropped before joining.
            Assert.Equal("/data/out/docs/a.txt", NativeArchiveCore.ResolveSafeEntryPath("/data/out", "./docs//./a.txt"));
        }

        [Fact]
        public void GuardRefusesEntriesThatLeaveTheRoot()
        {
            // Three ways out of the root each throw: .. climbing past it, a rooted path, and a
            // drive-letter path.
            Assert.Throws<UnauthorizedAccessException>(() => NativeArchiveCore.ResolveSafeEntryPath("/data/out", "docs/../../etc/passwd"));
            Assert.Throws<UnauthorizedAccessException>(() => NativeArchiveCore.ResolveSafeEntryPath("/data/out", "/etc/passwd"));
            Assert.Throws<UnauthorizedAccessException>(() => NativeArchiveCore.ResolveSafeEntryPath("/data/out", "C:\\Windows\\x.dll"));
        }

        [Fact]
        public void GuardGivesNoDestinationForAnEntryThatNamesNothing()
        {
            // Names made only of separators or dot segments resolve to null, so there is no file
            // to write.
            Assert.Null(NativeArchiveCore.ResolveSafeEntryPath("/data/out", string.Empty));
            Assert.Null(NativeArchiveCore.ResolveSafeEntryPath("/data/out", "//\\"));
            Assert.Null(NativeArchiveCore.ResolveSafeEntryPath("/data/out", "./."));
        }

        [Fact]
        public void StemDropsTheExtensionAndATarOnlyWhenAsked()
        {
            // The extension match ignores case, and .TAR is removed as well only when the last
            // argument is true.
            Assert.Equal("backup", NativeArchiveCore.SanitizeArchiveStem("/x/backup.TAR.gz", false, true));
            Assert.Equal("backup.TAR", NativeArchiveCore.SanitizeArchiveStem("/x/backup.TAR.gz", false, false));
            // With the second argument true a trailing slash is ignored and the dots in the name
            // are kept; a name starting with a dot keeps that dot as part of the stem.
            Assert.Equal("my.photos", NativeArchiveCore.SanitizeArchiveStem("/x/my.photos/", true, true));
            Assert.Equal(".profile", NativeArchiveCore.SanitizeArchiveStem("C:\\x\\.profile", false, true));
        }

        [Fact]
        public void StemReplacesWhatAFolderNameCannotHold()
        {
            // The .zip extension is dropped, then each of :, | and ? becomes an underscore, so
            // a:b|c? turns into a_b_c_.
            Assert.Equal("a_b_c_", NativeArchiveCore.SanitizeArchiveStem("/x/a:b|c?.zip", false, true));
        }

        [Fact]
        public void WritableFormatsAreKnownBySignatureNotByName()
        {
            using (Scratch s = new Scratch())
            {
                s.File("f.txt", "data");
                Assert.True(NativeArchiveCore.IsWritableFormat(s.Archive("a.zip", string.Empty, "f.txt")));
                Assert.True(NativeArchiveCore.IsWritableFormat(s.Archive("a.7z", string.Empty, "f.txt")));
                Assert.True(NativeArchiveCore.IsWritableFormat(s.Archive("a.tar", string.Empty, "f.txt")));
                string gz = s.Archive("a.gz", "-tgzip", "f.txt");
                // A gzip file renamed to .zip is still refused, which shows the check reads the
                // file's bytes, and a missing file gives false rather than an exception.
                string renamed = Path.Combine(s.Dir, "really-gzip.zip");
                File.Copy(gz, renamed);
                Assert.False(NativeArchiveCore.IsWritableFormat(renamed));
                Assert.False(NativeArchiveCore.IsWritableFormat(Path.Combine(s.Dir, "missing.zip")));
            }
        }

        [Fact]
        public void HashIsTheFilesSha256AndAMissingFileFails()
        {
            using (Scratch s = new Scratch())
            {
                // The digest comes back as 64 lowercase hex digits with no separators; a missing
                // file raises IOException instead of returning a value.
                Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", NativeArchiveCore.ComputeSha256(s.File("abc", "abc")));
                Assert.Throws<IOException>(() => NativeArchiveCore.ComputeSha256(Path.Combine(s.Dir, "missing")));
            }
        }

        [Fact]
        public void SealIsTheExecutablesHash()
        {
            string hash;
            // A positive return is expected, and the hash handed out must equal ComputeSha256 of
            // the assembly file that contains NativeArchiveCore.
            Assert.True(NativeArchiveCore.VerifyExeSeal(out hash) > 0);
            Assert.Equal(NativeArchiveCore.ComputeSha256(typeof(NativeArchiveCore).Assembly.Location), hash);
        }
    }
}
