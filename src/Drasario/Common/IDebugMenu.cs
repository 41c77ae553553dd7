namespace Drasario.Common
{
    /// <summary>
    /// The debug menu manager, allowing to change pages, toggle menu...
    /// </summary>
    public abstract class IDebugMenu : IGenericManager<IDebugMenu>
    {
        /// <summary>
        /// Get a debug menu page with the given name.
        /// The page is created if it doesn't exist.
        /// </summary>
        public abstract IDebugMenuPage GetPage(string pageName);
        /// <summary>
        /// Remove a debug menu page with the given name.
        /// </summary>
        public abstract bool RemovePage(string pageName);
        /// <summary>
        /// Remove a specific debug menu page.
        /// </summary>
        public abstract bool RemovePage(IDebugMenuPage page);
        /// <summary>
        /// Check is the page given in parameter is currently displayed on the debug menu.
        /// </summary>
        public abstract bool IsCurrentPage(IDebugMenuPage page);
        /// <summary>
        /// Display next page on debug menu.
        /// </summary>
        public abstract void ShowNextPage();
        /// <summary>
        /// Display previous page on debug menu.
        /// </summary>
        public abstract void ShowPreviousPage();
        /// <summary>
        /// Display the page with the given name on the debug menu (if it exists).
        /// </summary>
        public abstract bool ShowPage(string pageName);
        /// <summary>
        /// Hide/show the debug menu.
        /// </summary>
        public abstract void ToggleMenu();
    }
}
