/*
 * Empty settings type pairing the collision trigger with its data.
 */
using Drasario.GCU3.Factory;

namespace Drasario.GCU3.Game.DriveRating
{
    public sealed class CollisionDriveRatingTriggerSettings : IDriveRatingTriggerSettings<CollisionDriveRatingTriggerData>
    {
        
    }
}
