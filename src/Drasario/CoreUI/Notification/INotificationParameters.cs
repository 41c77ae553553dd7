namespace Drasario.CoreUI.Notification
{
    /// <summary>
    /// Data handed to <see cref="INotification.Init"/>; each notification casts it to its own
    /// parameters type.
    /// </summary>
    public interface INotificationParameters
    {
    }
}
