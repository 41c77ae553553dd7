namespace Drasario.CoreUI.Popup
{
    /// <summary>
    /// Parameters of a <see cref="SystemPopup"/>: level, numeric code and message.
    /// </summary>
    public class SystemPopupParameters : IPopupParameters
    {
        public SystemPopupLevel _level;
        public int _code;
        public string _message = string.Empty;
    }
}
