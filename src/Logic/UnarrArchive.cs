using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using IcarosUICore.Localization;

namespace IcarosUICore.Logic
{
    /// <summary>
    /// Reads and extracts ZIP / RAR / 7z / TAR archives through the unarr library (unarr.dll,
    /// P/Invoke in <see cref="Native"/>). unarr parses the headers and decompresses into a managed
    /// buffer on demand; the output is written per file with FileStream.Write.
    /// </summary>
    public sealed class UnarrArchive : IDisposable
    {
        private const int BufferSize = 64 * 1024;
        private const int LockRetries = 3;                  // for file-in-use writes
        private const int LockRetryDelayMs = 500;
        private const string LeftoverMarker = ".old-";
        private const int E_SHARING_VIOLATION = unchecked((int)0x80070020);
        private const int E_LOCK_VIOLATION = unchecked((int)0x80070021);

        private readonly string path;
        private IntPtr stream;                              // unarr_stream*
        private IntPtr archive;                             // unarr_archive*

        private UnarrArchive(string path)
        {
            this.path = path;
            OpenNative();
        }

        /// <summary>Opens the archive. unarr detects the type; throws UnarrException for unsupported or corrupt archives.</summary>
        public static UnarrArchive Open(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Archive not found", path);
            Native.EnsureLoaded();                          // clear error for a missing DLL
            return new UnarrArchive(Path.GetFullPath(path));
        }

        /// <summary>One-shot extraction: open + extract all + close.</summary>
        public static ExtractResult ExtractToDirectory(string archivePath, string destDir,
            IProgress<ExtractProgress> progress = null, CancellationToken ct = default)
        {
            using (var a = Open(archivePath)) return a.ExtractAll(destDir, progress, ct);
        }

        /// <summary>Enumerates the archive listing. Rewinds to the beginning first (repeatable), and check at-eof at the end.</summary>
        public List<UnarrEntry> GetEntries()
        {
            Rewind();
            var list = new List<UnarrEntry>();
            while (Native.ar_parse_entry(archive)) list.Add(CurrentEntry());
            ThrowIfNotEof();
            return list;
        }

        /// <summary>Extracts one entry (already parsed via GetEntries()) into the output stream. ct is checked between buffers.</summary>
        public void ExtractEntry(UnarrEntry entry, Stream output, CancellationToken ct = default)
        {
            // This seeks by the offset recorded in the listing, so it works after GetEntries has
            // consumed the sequence.
            if (!Native.ar_parse_entry_at(archive, entry.Offset))
                throw new UnarrException("Could not seek to entry: " + entry.Name);
            CopyCurrentTo(output, entry.Size, onBytes: null, ct);
        }

        /// <summary>
        /// Extracts ALL entries into the destination directory. Path traversal is blocked
        /// (a path that starts with "../" or is an absolute path cannot leave destDir -> exception);
        /// directory entries are created even if no file follows; modification time is restored.
        /// Progress: per-file + total byte count, with a final report at the end.
        /// </summary>
        public ExtractResult ExtractAll(string destDir, IProgress<ExtractProgress> progress = null,
            CancellationToken ct = default)
        {
            // Pass 1 (listing) just for the TOTAL byte count: needed for a consistent progress bar.
            long total = GetEntries().Sum(e => e.Size);
            // The trailing separator makes the StartsWith check in SafeTargetPath match whole
            // folder names. For example, "C:\out" becomes "C:\out\", so "C:\outside\x" is
            // rejected. TrimEnd first avoids a doubled separator.
            string root = Path.GetFullPath(destDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            DeleteLeftovers(root);          // cleans up *.old-{id} leftovers from a previous extraction

            var result = new ExtractResult();
            // The listing pass left the parser at the end of the archive, so it must restart
            // before extracting.
            Rewind();
            long doneBefore = 0;
            while (Native.ar_parse_entry(archive))
            {
                ct.ThrowIfCancellationRequested();
                var entry = CurrentEntry();
                string target = SafeTargetPath(root, entry.Name);    // throws if it escapes

                // Each iteration gets its own copy, so the progress lambda adds this entry's
                // starting offset to its cumulative byte count. With 1000 bytes done before, 300
                // bytes into this entry reports 1300.
                long before = doneBefore;
                try
                {
                    if (entry.IsDirectory) { Directory.CreateDirectory(target); continue; }
                    WriteEntry(entry, target, ct, n => progress?.Report(new ExtractProgress(entry.Name, before + n, total)));
                    result.Written.Add(target);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    result.Failed.Add(new FailedFile(target, Describe(ex)));
                }
                // Hard byte total even when one file fails: keeps the bar moving.
                doneBefore = before + entry.Size;
            }
            ThrowIfNotEof();
            progress?.Report(new ExtractProgress(null, total, total));   // final, even if the last file reported its bytes
            return result;
        }

        /// <summary>Cleans up renamed leftovers from a previous extraction that failed to delete.</summary>
        public static void DeleteLeftovers(string root)
        {
            if (!Directory.Exists(root)) return;
            try
            {
                // Only names that end exactly as RemoveExisting makes them: a user's "notes.old-v2.txt" stays.
                foreach (var leftover in Directory.EnumerateFiles(root, "*" + LeftoverMarker + "*", SearchOption.AllDirectories)
                                                  .Where(f => Regex.IsMatch(Path.GetFileName(f), Regex.Escape(LeftoverMarker) + "[0-9a-f]{8}$")))
                {
                    try { File.SetAttributes(leftover, FileAttributes.Normal); File.Delete(leftover); }
                    catch { /* still locked: leave it, next pass tries again */ }
                }
            }
            catch { /* unreadable directory: cleanup is best-effort only */ }
        }

        // Overwrite protection + lock retry. An existing target is renamed to .old-{id} and deleted;
        // if that delete fails, the leftover is swept on a later pass (DeleteLeftovers), not marked as Failed.
        private void WriteEntry(UnarrEntry entry, string target, CancellationToken ct, Action<long> onBytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (var fs = OpenForOverwrite(target))
            {
                try
                {
                    CopyCurrentTo(fs, entry.Size, onBytes, ct);
                }
                catch
                {
                    // The handle is opened with FileShare.None and must be closed before the
                    // partial file can be deleted. The later dispose by using is then a no-op.
                    fs.Dispose();
                    try { File.Delete(target); } catch { }   // never keep a truncated file
                    throw;
                }
            }
            if (entry.ModifiedUtc.HasValue)
            {
                try { File.SetLastWriteTimeUtc(target, entry.ModifiedUtc.Value); } catch { /* best effort */ }
            }
        }

        private static FileStream OpenForOverwrite(string path)
        {
            // There are at most LockRetries attempts. Only IOException is retried, sleeping
            // between attempts, so the worst-case wait is 2 × 500 ms. The third failure
            // propagates, and so does UnauthorizedAccessException.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    if (File.Exists(path))
                        RemoveExisting(path);   // rename away to .old-{id}; swept on a later pass if still locked
                    // CreateNew throws IOException if the path exists again after the rename. That
                    // case goes through the same retry.
                    return new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize);
                }
                catch (IOException) when (attempt < LockRetries)
                {
                    Thread.Sleep(LockRetryDelayMs);       // wait out a transient antivirus/indexer lock
                }
            }
        }

        private static void RemoveExisting(string path)
        {
            File.SetAttributes(path, FileAttributes.Normal);     // read-only would reject the move as well as a delete
            // This appends ".old-" plus the first 8 hex digits of a GUID, e.g. "a.txt" →
            // "a.txt.old-3f9c0a1b". DeleteLeftovers matches exactly this form.
            string leftover = path + LeftoverMarker + Guid.NewGuid().ToString("N").Substring(0, 8);
            File.Move(path, leftover);                           // free the target NOW so the caller can create it
            try { File.Delete(leftover); } catch { /* still locked: swept on a later pass */ }
        }

        private static string Describe(Exception ex)
        {
            // Sharing and lock violations arrive as IOException and are identified only by these
            // HResults, so they are checked before the type test.
            if (ex.HResult == E_SHARING_VIOLATION || ex.HResult == E_LOCK_VIOLATION)
                return TranslationManager.Instance.Translate("ErrFileInUse");
            if (ex is UnauthorizedAccessException) return TranslationManager.Instance.Translate("ErrAccessDenied");
            return ex.Message;
        }

        // ---- private helpers ----------------------------------------------------------
        private void OpenNative()
        {
            stream = OpenStream(path);
            if (stream == IntPtr.Zero) throw new UnarrException("Could not open file: " + path);

            // Format by extension first, then try each format in order.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            archive = TryOpenByExtension(ext);
            // If the extension is unknown or its opener failed, every format is tried in a fixed
            // order. A mislabelled archive still opens.
            if (archive == IntPtr.Zero) archive = Native.ar_open_zip_archive(stream, false);
            if (archive == IntPtr.Zero) archive = Native.ar_open_rar_archive(stream);
            if (archive == IntPtr.Zero) archive = Native.ar_open_7z_archive(stream);
            if (archive == IntPtr.Zero) archive = Native.ar_open_tar_archive(stream);
            if (archive == IntPtr.Zero)
            {   // unarr does not free the stream on failed archive creation
                Native.ar_close(stream); stream = IntPtr.Zero;
                throw new UnarrException("Unsupported or corrupt archive: " + path);
            }
        }

        private IntPtr TryOpenByExtension(string ext)
        {   // comic-book / e-book extensions map to their container format
            switch (ext)
            {
                case ".zip": case ".cbz": case ".epub": return Native.ar_open_zip_archive(stream, false);
                case ".rar": case ".cbr": return Native.ar_open_rar_archive(stream);
                case ".cb7": case ".7z": return Native.ar_open_7z_archive(stream);
                case ".tar": case ".cbt": return Native.ar_open_tar_archive(stream);
                default: return IntPtr.Zero;
            }
        }

        // Prefer the wide-char opener; if the loaded unarr.dll lacks it, remember that and
        // fall back to the opener that takes a null-terminated UTF-8 path.
        private static bool noWideOpen;

        private static IntPtr OpenStream(string path)
        {
            if (!noWideOpen)
            {
                // The flag is static, so after one missing-entry-point failure every later
                // instance goes straight to the UTF-8 opener.
                try { return Native.ar_open_file_w(path); }
                catch (EntryPointNotFoundException) { noWideOpen = true; }
            }
            // The byte opener expects a null-terminated string, hence the explicit "\0".
            return Native.ar_open_file(Encoding.UTF8.GetBytes(path + "\0"));
        }

        /// <summary>
        /// unarr parses forward only. Closing and reopening both handles is the way back to the
        /// first entry. This can throw like Open.
        /// </summary>
        private void Rewind() { CloseNative(); OpenNative(); }     // reopen to restart sequential parsing

        private UnarrEntry CurrentEntry()
        {
            long ft = Native.ar_entry_get_filetime(archive);
            DateTime? modified = null;
            // A non-positive FILETIME means no time is stored. Values past what DateTime can hold
            // throw and are also treated as no time.
            if (ft > 0) { try { modified = DateTime.FromFileTimeUtc(ft); } catch { /* FILETIME out of .NET range: no time */ } }
            return new UnarrEntry
            {
                Name = Native.PtrToUtf8(Native.ar_entry_get_name(archive)) ?? "",
                Size = unchecked((long)Native.ar_entry_get_size(archive).ToUInt64()),
                Offset = Native.ar_entry_get_offset(archive),
                ModifiedUtc = modified,
            };
        }

        /// <summary>Decompresses the current entry into output in buffer-sized chunks, reporting the cumulative byte count. ct is checked between chunks.</summary>
        private void CopyCurrentTo(Stream output, long size, Action<long> onBytes, CancellationToken ct)
        {
            byte[] buf = new byte[BufferSize];
            long remaining = size, total = 0;
            while (remaining > 0)
            {
                // A cancellation here leaves a partial file. WriteEntry deletes it and rethrows.
                ct.ThrowIfCancellationRequested();
                // want never exceeds BufferSize, so the cast to int holds. For example, 150000
                // bytes are read as 65536, 65536 and 18928.
                int want = (int)Math.Min(remaining, buf.Length);
                if (!Native.ar_entry_uncompress(archive, buf, (UIntPtr)want))
                    throw new UnarrException("Decompression failed (unsupported method, encrypted, or corrupt data).");
                output.Write(buf, 0, want);
                remaining -= want; total += want;
                onBytes?.Invoke(total);
            }
        }

        private void ThrowIfNotEof()
        {
            if (!Native.ar_at_eof(archive)) throw new UnarrException("Archive could not be read to the end (corrupt or unsupported entry).");
        }

        /// <summary>Path traversal blocking: normalize the entry name, build the target path, and enforce that it stays under the destination root.</summary>
        private static string SafeTargetPath(string root, string entryName)
        {
            // Leading separators are stripped so "/a/b.txt" lands at root + "a\b.txt". Otherwise
            // Path.Combine would discard root for a rooted name. "..\" segments are left in;
            // GetFullPath resolves them and the check below rejects anything outside root.
            string rel = entryName.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar)
                                  .TrimStart(Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(Path.Combine(root, rel));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new UnarrException("Blocked unsafe entry path: " + entryName);
            return full;
        }

        private void CloseNative()
        {
            // The archive is closed before the stream it reads from. Each handle is zeroed, so
            // repeated calls from Dispose and the finalizer free it only once.
            if (archive != IntPtr.Zero) { Native.ar_close_archive(archive); archive = IntPtr.Zero; }
            if (stream != IntPtr.Zero) { Native.ar_close(stream); stream = IntPtr.Zero; }
        }

        /// <summary>
        /// After Dispose the finalizer has nothing left to do.
        /// </summary>
        public void Dispose() { CloseNative(); GC.SuppressFinalize(this); }
        ~UnarrArchive() { CloseNative(); }
    }
}
