namespace Drasario.CoreUI.Notification
{
    /// <summary>
    /// Severity of a <see cref="SystemNotification"/>; its name is the notification's title.
    /// </summary>
    public enum SystemNotificationLevel
    {
        Info,
        Error,
    }
}
