namespace Drasario.CoreUI.Popup
{
    /// <summary>
    /// How a popup request ended: None while it is still shown; Error when no popup could be shown.
    /// First is the first of a popup's buttons.
    /// </summary>
    public enum PopupResult
    {
        None,
        Accept,
        Cancel,
        Close,
        Error,
        First,
    }
}
