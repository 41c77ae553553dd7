/*
 * Empty data for the clean-lap trigger, which takes no tuning values.
 */
namespace Drasario.GCU3.Game.DriveRating
{
    public sealed class CleanLapDriveRatingTriggerData : IDriveRatingTriggerData
    {
    }
}
