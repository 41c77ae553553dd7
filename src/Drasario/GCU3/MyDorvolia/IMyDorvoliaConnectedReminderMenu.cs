namespace Drasario.GCU3.MyDorvolia
{
    public interface IMyDorvoliaConnectedReminderMenu
    {
        /// <summary>
        /// Shows the reminder for the given username; DisableMyDorvoliaReminder hides it.
        /// </summary>
        void SetMyDorvoliaReminder(string username);
        void DisableMyDorvoliaReminder();
    }
}
