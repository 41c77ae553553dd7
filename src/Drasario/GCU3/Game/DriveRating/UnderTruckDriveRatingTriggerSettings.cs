/*
 * Ties the settings base to UnderTruckDriveRatingTriggerData alone.
 */
namespace Drasario.GCU3.Game.DriveRating
{
    public sealed class UnderTruckDriveRatingTriggerSettings : IDriveRatingTriggerSettings<UnderTruckDriveRatingTriggerData>
    {
    }
}
