/*
 * Each test gets a fresh folder under the temp path, created in the constructor and deleted
 * recursively in Dispose, which xUnit calls after every test. Archives are built there with
 * ZipFile or the system tar, and extraction goes into its "out" subfolder. The tests cover
 * listing, whole and single-entry extraction, format detection by extension with fallback, and
 * missing or non-archive input. They also cover entries that escape the target, overwriting and
 * leftover cleanup, per-file failures and cancellation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using IcarosUICore.Logic;
using Xunit;

namespace Tests
{
    public class UnarrArchiveTests : IDisposable
    {
        /// <summary>
        /// Zip stores times to two seconds, so an even second survives the round trip for the exact
        /// equality check.
        /// </summary>
        private static readonly DateTime Stamp = new DateTime(2020, 5, 6, 7, 8, 10, DateTimeKind.Utc);
        /// <summary>
        /// The "N" Guid gives 32 digits without hyphens, so each test instance gets its own folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "unarr-" + Guid.NewGuid().ToString("N"));
        private string Out => Path.Combine(dir, "out");

        public UnarrArchiveTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>Makes a zip in the test folder; each pair is an entry name and its text.</summary>
        private string Zip(string name, params string[] nameAndText)
        {
            string path = Path.Combine(dir, name);
            // Leaving the using scope closes the archive and writes its directory before the path
            // is returned.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                for (int i = 0; i < nameAndText.Length; i += 2)
                {
                    var entry = zip.CreateEntry(nameAndText[i]);
                    entry.LastWriteTime = new DateTimeOffset(Stamp);
                    // Text is stored as UTF-8, so the sizes the tests expect are byte counts, such
                    // as 3 for "one".
                    using (var s = entry.Open()) { var b = Encoding.UTF8.GetBytes(nameAndText[i + 1]); s.Write(b, 0, b.Length); }
                }
            return path;
        }

        /// <summary>Makes a tar of one file with the system's tar.</summary>
        private string Tar(string name, string entry, string text)
        {
            string path = Path.Combine(dir, name), src = Path.Combine(dir, "src");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(src, entry)));
            File.WriteAllText(Path.Combine(src, entry), text);
            // Passing -C src keeps the stored name relative, as "sub/b.txt". WaitForExit makes
            // sure the archive is complete before it is opened.
            Process.Start(new ProcessStartInfo("tar", $"-cf \"{path}\" -C \"{src}\" {entry}") { UseShellExecute = false }).WaitForExit();
            return path;
        }

        /// <summary>
        /// Prefixes Out to the parts, so Read("sub", "b.txt") reads out/sub/b.txt.
        /// </summary>
        private string Read(params string[] parts) => File.ReadAllText(Path.Combine(new[] { Out }.Concat(parts).ToArray()));

        /// <summary>Records each report as it is made, and lets a test act on it.</summary>
        private sealed class Reports : IProgress<ExtractProgress>
        {
            public readonly List<ExtractProgress> All = new List<ExtractProgress>();
            /// <summary>
            /// Starts as a no-op, so Report can call it without a null check.
            /// </summary>
            public Action<ExtractProgress> OnReport = p => { };
            public void Report(ExtractProgress value) { All.Add(value); OnReport(value); }
        }

        [Fact]
        public void ExtractToDirectory_WritesNestedFilesWithContentTimeAndFinalProgress()
        {
            var reports = new Reports();
            var result = UnarrArchive.ExtractToDirectory(Zip("a.zip", "a.txt", "one", "sub/b.txt", "two"), Out, reports);

            Assert.Equal("one", Read("a.txt"));
            Assert.Equal("two", Read("sub", "b.txt"));
            // Written lists full paths in archive order, using the platform's separator.
            Assert.Equal(new[] { Path.Combine(Out, "a.txt"), Path.Combine(Out, "sub", "b.txt") }, result.Written);
            Assert.True(result.Success);
            Assert.Equal(Stamp, File.GetLastWriteTimeUtc(Path.Combine(Out, "sub", "b.txt")));
            var last = reports.All.Last();
            // The total is the uncompressed bytes of all entries: 3 for "one" plus 3 for "two"
            // gives 6.
            Assert.Equal(6, last.BytesTotal);
            Assert.Equal(last.BytesTotal, last.BytesDone);
            Assert.Null(last.CurrentEntry);
        }

        [Fact]
        public void GetEntries_IsRepeatable_AndExtractEntryGivesTheBytes()
        {
            using (var archive = UnarrArchive.Open(Zip("a.zip", "a.txt", "one", "sub/b.txt", "three")))
            {
                var first = archive.GetEntries();
                // Names keep the forward slash as stored; "three" is 5 bytes.
                Assert.Equal(new[] { "a.txt:3", "sub/b.txt:5" }, first.Select(e => e.Name + ":" + e.Size));
                // A second listing on the same open archive must give the same names.
                Assert.Equal(first.Select(e => e.Name), archive.GetEntries().Select(e => e.Name));

                var output = new MemoryStream();
                archive.ExtractEntry(first[0], output);
                Assert.Equal("one", Encoding.UTF8.GetString(output.ToArray()));
            }
        }

        [Theory]
        [InlineData("a.cbz")]   // zip by its extension
        [InlineData("a.cbr")]   // rar by its extension fails, the fallback order finds the zip
        [InlineData("a.tar")]
        public void Formats_OpenListAndExtract(string name)
        {
            string path = name.EndsWith(".tar") ? Tar(name, "sub/b.txt", "two") : Zip(name, "sub/b.txt", "two");
            using (var archive = UnarrArchive.Open(path))
            {
                Assert.Equal("sub/b.txt", Assert.Single(archive.GetEntries()).Name);
                Assert.True(archive.ExtractAll(Out).Success);
            }
            Assert.Equal("two", Read("sub", "b.txt"));
        }

        [Fact]
        public void Open_MissingOrNotAnArchive_Throws()
        {
            // A missing file and an existing file that no format accepts are told apart by
            // exception type.
            Assert.Throws<FileNotFoundException>(() => UnarrArchive.Open(Path.Combine(dir, "missing.zip")));
            string text = Path.Combine(dir, "text.zip");
            File.WriteAllText(text, "this is not an archive, only some text that runs on for a while.");
            Assert.Throws<UnarrException>(() => UnarrArchive.Open(text));
        }

        [Fact]
        public void ExtractAll_EntryOutsideTheFolder_IsBlocked()
        {
            // The entry name climbs one level above Out with "../".
            string zip = Zip("a.zip", "../evil.txt", "bad");
            Assert.Throws<UnarrException>(() => UnarrArchive.ExtractToDirectory(zip, Out));
            // The target would be dir itself, the parent of Out, so nothing may appear there.
            Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
        }

        [Fact]
        public void ExtractAll_OverwritesWithoutLeftovers_AndDeleteLeftoversSweepsThem()
        {
            UnarrArchive.ExtractToDirectory(Zip("1.zip", "a.txt", "one"), Out);
            // The second extraction replaces a.txt in place of the first one's content.
            UnarrArchive.ExtractToDirectory(Zip("2.zip", "a.txt", "two"), Out);
            Assert.Equal("two", Read("a.txt"));
            Assert.Empty(Directory.GetFiles(Out, "*.old-*", SearchOption.AllDirectories));

            // The leftover's name ends in ".old-" followed by a suffix. The user file only
            // contains ".old-" in the middle of its name, and it must survive the sweep.
            string leftover = Path.Combine(Out, "sub", "x.txt.old-1a2b3c4d");
            Directory.CreateDirectory(Path.GetDirectoryName(leftover));
            File.WriteAllText(leftover, "old");
            string userFile = Path.Combine(Out, "sub", "notes.old-version.txt");
            File.WriteAllText(userFile, "mine");
            UnarrArchive.DeleteLeftovers(Out);
            Assert.False(File.Exists(leftover));
            Assert.True(File.Exists(userFile));
        }

        [Fact]
        public void ExtractAll_OneFileFails_TheRestAreWritten()
        {
            // A directory named a.txt stands where the file must go, so writing that entry fails.
            Directory.CreateDirectory(Path.Combine(Out, "a.txt"));
            var result = UnarrArchive.ExtractToDirectory(Zip("a.zip", "a.txt", "one", "b.txt", "two"), Out);

            // The failure is collected rather than thrown, and b.txt is still extracted.
            var failed = Assert.Single(result.Failed);
            Assert.Equal(Path.Combine(Out, "a.txt"), failed.FilePath);
            Assert.Equal("Access to the file was denied.", failed.Reason);
            Assert.Equal("two", Read("b.txt"));
            Assert.False(result.Success);
        }

        [Fact]
        public void ExtractAll_Cancelled_ThrowsAndLeavesNoPartialFile()
        {
            string zip = Zip("big.zip", "big.bin", new string('x', 200000));   // over three 64 KiB buffers
            // A token that is already cancelled must throw before anything is written.
            Assert.Throws<OperationCanceledException>(() => UnarrArchive.ExtractToDirectory(zip, Out, null, new CancellationToken(true)));

            var cts = new CancellationTokenSource();
            // Cancels during the first progress report, so extraction must stop at its next check.
            var reports = new Reports { OnReport = p => cts.Cancel() };
            // ThrowsAny also accepts types derived from OperationCanceledException.
            Assert.ThrowsAny<OperationCanceledException>(() => UnarrArchive.ExtractToDirectory(zip, Out, reports, cts.Token));
            // Only one report is made before cancellation takes effect.
            Assert.Single(reports.All);
            // The partly written big.bin must not remain.
            Assert.False(File.Exists(Path.Combine(Out, "big.bin")));
        }
    }
}
