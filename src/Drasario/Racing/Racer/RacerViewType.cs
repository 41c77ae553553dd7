namespace Drasario.Racing.Racer
{
    /// <summary>
    /// Split_N values are 1 to 3, UnRendered is 4; the instantiation delegate uses UnRendered as
    /// its default.
    /// </summary>
    public enum RacerViewType
    {
        FullScreen,
        Split_2,
        Split_3,
        Split_4,
        UnRendered,
        // A split view with one part per local player of the race (RaceModeVehiclesCreationModule).
        Split
    }
}
