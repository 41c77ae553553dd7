/*
 * Declares the factory type for the settings-to-trigger factory interface, with no members of its
 * own.
 */
using Drasario.GCU3.Factory;

namespace Drasario.GCU3.Game.DriveRating
{
    public sealed class DriveRatingTriggerFactory : IFactory<IDriveRatingTriggerSettings, IDriveRatingTrigger>
    {
    }
}
