/*
 * Defines the managed shapes used while reading archives: entry metadata that only this assembly
 * can set, an immutable progress snapshot with a derived fraction, and a dedicated exception type.
 */
using System;
namespace IcarosUICore.Logic
{
    /// <summary>
    /// Entry metadata read from an archive.
    /// </summary>
    public sealed class UnarrEntry
    {
        /// <summary>
        /// IsDirectory calls EndsWith on Name, so Name must be set before that property is read.
        /// </summary>
        public string Name { get; internal set; }
        public long Size { get; internal set; }
        public long Offset { get; internal set; }
        /// <summary>
        /// Nullable, so an entry can have no modification time.
        /// </summary>
        public DateTime? ModifiedUtc { get; internal set; }

        /// <summary>
        /// Directory entries end with / or \.
        /// </summary>
        public bool IsDirectory => Name.EndsWith("/") || Name.EndsWith("\\");

        public override string ToString() => Name;
    }

    /// <summary>Progress snapshot of an extraction.</summary>
    public readonly struct ExtractProgress
    {
        public ExtractProgress(string currentEntry, long bytesDone, long bytesTotal)
        { CurrentEntry = currentEntry; BytesDone = bytesDone; BytesTotal = bytesTotal; }
        public string CurrentEntry { get; }
        public long BytesDone { get; }
        public long BytesTotal { get; }
        /// <summary>
        /// Returns 0 when the total is zero or negative, which avoids division by zero. For
        /// example, 250 of 1000 bytes gives 0.25. The result is not clamped, so BytesDone above
        /// BytesTotal yields more than 1.
        /// </summary>
        public double Fraction => BytesTotal <= 0 ? 0 : (double)BytesDone / BytesTotal;
    }

    public sealed class UnarrException : Exception
    {
        public UnarrException(string message) : base(message) { }
    }
}
