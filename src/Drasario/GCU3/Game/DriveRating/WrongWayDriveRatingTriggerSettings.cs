/*
 * Ties the settings base to WrongWayDriveRatingTriggerData alone.
 */
namespace Drasario.GCU3.Game.DriveRating
{
    public sealed class WrongWayDriveRatingTriggerSettings : IDriveRatingTriggerSettings<WrongWayDriveRatingTriggerData>
    {
    }
}
