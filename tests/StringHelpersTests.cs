/*
 * Checks the StringHelpers path helpers. GetLongPath adds the \\?\ prefix, using \\?\UNC\ for
 * shares, without doubling it. GetShortPath and CleanLongPath strip the prefix and restore the
 * leading \\ of shares. IsUncPath tells share paths from drive paths.
 */
using IcarosUICore.Helpers;
using Xunit;

namespace Tests
{
    public class StringHelpersTests
    {
        [Fact]
        public void GetLongPath_AddsTheLongPathPrefixOnce()
        {
            Assert.Equal(@"\\?\C:\a\b", StringHelpers.GetLongPath(@"C:\a\b"));
            // A share loses one leading backslash: \\srv\share\x becomes \\?\UNC\srv\share\x.
            Assert.Equal(@"\\?\UNC\srv\share\x", StringHelpers.GetLongPath(@"\\srv\share\x"));
            // A path that already has the prefix comes back unchanged.
            Assert.Equal(@"\\?\C:\a", StringHelpers.GetLongPath(@"\\?\C:\a"));
        }

        [Fact]
        public void GetShortPathAndCleanLongPath_StripThePrefix()
        {
            Assert.Equal(@"C:\a\b", StringHelpers.GetShortPath(@"\\?\C:\a\b"));
            Assert.Equal(@"\\srv\share\x", StringHelpers.GetShortPath(@"\\?\UNC\srv\share\x"));
            Assert.Equal(@"C:\a\b", StringHelpers.CleanLongPath(@"\\?\C:\a\b"));
            Assert.Equal(@"\\srv\share\x", StringHelpers.CleanLongPath(@"\\?\UNC\srv\share\x"));
        }

        [Fact]
        public void IsUncPath_TellsShareFromDrive()
        {
            Assert.True(@"\\srv\share".IsUncPath());
            Assert.False(@"C:\x".IsUncPath());
        }
    }
}
