namespace Drasario.CoreUI.Popup
{
    /// <summary>
    /// Severity of a <see cref="SystemPopup"/>; its name is the popup's title.
    /// </summary>
    public enum SystemPopupLevel
    {
        Info,
        Error,
    }
}
