/*
 * Gives one shared instance that reads strings from the assembly's resources named after this
 * class's full name. The private constructor keeps Instance the only object.
 */
using System.Resources;

namespace IcarosUICore.Localization
{
    /// <summary>
    /// Looks up the library's user-facing strings in TranslationManager.resx.
    /// </summary>
    public sealed class TranslationManager
    {
        public static TranslationManager Instance { get; } = new TranslationManager();

        private readonly ResourceManager resources =
            new ResourceManager(typeof(TranslationManager).FullName, typeof(TranslationManager).Assembly);

        private TranslationManager() { }

        /// <summary>
        /// Looks the key up for the current UI culture.
        /// </summary>
        public string Translate(string key) => resources.GetString(key);
    }
}
