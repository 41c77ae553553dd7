/*
 * Purchase outcomes 0 to 2, with Count at 3, which equals their number.
 */
namespace GTSPlayer.Operations
{
    public enum PurchaseEnding
    {
        Success = 0,
        Fail = 1,
        User_Cancel = 2,
        Count = 3
    }
}
