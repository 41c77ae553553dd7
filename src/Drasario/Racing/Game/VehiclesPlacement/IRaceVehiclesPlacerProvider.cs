/*
 * Creates a vehicles placer and reports a FrontPosition flag.
 */
namespace Drasario.Racing.Game.VehiclesPlacement
{
    public interface IRaceVehiclesPlacerProvider
    {
        bool FrontPosition { get; }
        IRaceVehiclesPlacer CreatePlacer();
    }
}
