namespace Drasario.CoreUI.Notification
{
    /// <summary>
    /// How a notification ended: None while shown (and when its time ran out); Error when no
    /// notification could be shown.
    /// </summary>
    public enum NotificationResult
    {
        None,
        Accept,
        Cancel,
        Close,
        Error,
    }
}
