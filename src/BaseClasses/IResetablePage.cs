namespace IcarosUICore.BaseClasses
{
    /// <summary>
    /// An interface the pages can inherit to force a standardised ResetPage implementation
    /// </summary>
    public interface IResetablePage
    {
        /// <summary>
        /// Reset Page
        /// Method used to restore the page to it's iniatial state, ready for input
        /// </summary>
        void ResetPage();
    }
}
