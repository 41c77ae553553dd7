namespace Drasario.CoreUI.Notification
{
    /// <summary>
    /// Parameters of a <see cref="SystemNotification"/>: level, numeric code and message.
    /// </summary>
    public class SystemNotificationParameters : INotificationParameters
    {
        public SystemNotificationLevel _level;
        public int _code;
        public string _message = string.Empty;
    }
}
