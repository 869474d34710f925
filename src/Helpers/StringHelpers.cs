/*
 * Converts Windows paths between long, short and extended-length forms using native path-name
 * calls, and tests whether a path is a UNC path; GetShortPath strips the extended prefix that
 * GetLongPath adds, through CleanLongPath.
 */
using System;
using System.Text;
using System.Windows.Forms;
using IcarosUICore.Interop;

namespace IcarosUICore.Helpers {
    public static class StringHelpers {
        public static string GetLongPath(string path) {
            var longPath = new StringBuilder(1000);
            var value = NativeMethods.GetLongPathName(path, longPath, 1000);
            // When the native call returns 0, the input path is kept as given and still gets
            // prefixed below.
            if (value > 0) path = longPath.ToString();
            if (path.StartsWith(@"\\?\")) return path;
            // A UNC path such as \\server\share becomes \\?\UNC\server\share, while a path
            // containing a drive colon gets \\?\ prepended.
            if (path.StartsWith(@"\\")) return @"\\?\UNC\" + path.Substring(2);
            if (path.Contains(":")) return @"\\?\" + path;
            return path;
        }

        public static string GetShortPath(string path) {
            var shortNameBuffer = new StringBuilder(1000);
            var value = NativeMethods.GetShortPathName(path, shortNameBuffer, 1000);
            if (value > 0) path = shortNameBuffer.ToString();

            return CleanLongPath(path);
        }

        public static string CleanLongPath(string path) {
            if (path.StartsWith(@"\\?\")) {
                return path.StartsWith(@"\\?\UNC\") ? path.Replace(@"\\?\UNC\", @"\\") : path.Substring(4);
            }
            return path;
        }

        public static bool IsUncPath(this string path) {
            Uri uri;
            return Uri.TryCreate(path, UriKind.Absolute, out uri) && uri.IsUnc;
        }
    }
}
