namespace Drasario.CoreUI.Popup
{
    /// <summary>
    /// How a popup request ended: None while it is still shown; Error when no popup could be shown.
    /// </summary>
    public enum PopupResult
    {
        None,
        Accept,
        Cancel,
        Close,
        Error,

        /// <summary>
        /// The first button of a popup is its accept button (<see cref="IPopup.OnAccept"/>).
        /// </summary>
        First = Accept,
    }
}
