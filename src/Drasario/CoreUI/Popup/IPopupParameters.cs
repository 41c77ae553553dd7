namespace Drasario.CoreUI.Popup
{
    /// <summary>
    /// Data handed to <see cref="IPopup.Init"/>; each popup casts it to its own parameters type.
    /// </summary>
    public interface IPopupParameters
    {
    }
}
