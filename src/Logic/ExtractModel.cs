/*
 * Records the outcome of an extraction: the paths that were written, plus each entry that failed
 * along with its reason.
 */
using System.Collections.Generic;
using System.IO;

namespace IcarosUICore.Logic
{
    /// <summary>Entry that failed to extract with the reason.</summary>
    public sealed class FailedFile
    {
        internal FailedFile(string filePath, string reason)
        { FilePath = filePath; Reason = reason; }
        public string FilePath { get; }
        public string Reason { get; }
        /// <summary>
        /// Keeps only the file name and drops the directory, so a failure for C:\out\a.txt with
        /// reason X reads "a.txt: X".
        /// </summary>
        public override string ToString() => Path.GetFileName(FilePath) + ": " + Reason;
    }

    /// <summary>Tallies of a finished extraction.</summary>
    public sealed class ExtractResult
    {
        /// <summary>
        /// Computed on every read, so an empty Failed list counts as success even when nothing was
        /// written.
        /// </summary>
        public bool Success => Failed.Count == 0;
        public List<string> Written { get; } = new List<string>();
        public List<FailedFile> Failed { get; } = new List<FailedFile>();
    }
}
