/*
 * Opens the archive named by the first argument and prints each entry's name and size. It then
 * extracts everything into the folder named by the second argument, printing progress as it goes,
 * and reports how many files were written and which failed. Wrong argument counts and any
 * exception exit with 1; otherwise the exit code is 0, even when some files failed.
 */
using System;
using IcarosUICore.Logic;

namespace Example
{
    /// <summary>Example &lt;archive&gt; &lt;folder&gt;: lists the archive, then extracts it into the folder.</summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: Example <archive> <folder>");
                return 1;
            }
            try
            {
                ExtractResult result;
                // The using block disposes the archive before the summary prints, so the result is
                // declared outside it.
                using (var archive = UnarrArchive.Open(args[0]))
                {
                    foreach (var entry in archive.GetEntries())
                        Console.WriteLine($"{entry.Name}  {entry.Size} bytes");
                    result = archive.ExtractAll(args[1], new ConsoleProgress());
                }
                Console.WriteLine($"{result.Written.Count} files written");
                foreach (var failed in result.Failed) Console.WriteLine("failed: " + failed);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: " + ex.Message);
                return 1;
            }
        }

        /// <summary>Prints each report as it comes; Progress&lt;T&gt; would post them later.</summary>
        private sealed class ConsoleProgress : IProgress<ExtractProgress>
        {
            /// <summary>
            /// P0 prints the fraction as a whole percentage in the current culture's format, so 0.5
            /// prints as 50 percent.
            /// </summary>
            public void Report(ExtractProgress value) => Console.WriteLine($"{value.Fraction:P0}");
        }
    }
}
