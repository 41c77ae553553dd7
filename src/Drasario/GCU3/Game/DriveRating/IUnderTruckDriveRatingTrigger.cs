namespace Drasario.GCU3.Game.DriveRating
{
    /// <summary>
    /// A drive rating trigger that fires when the car passes under a truck.
    /// </summary>
    public interface IUnderTruckDriveRatingTrigger : IDriveRatingTrigger
    {
    }
}
