/*
 * Callback signature that receives the race marker that was crossed.
 */
namespace Drasario.Racing.Markers
{
    public delegate void EndMarkerCrossedDelegate(IRaceMarker crossedMarker);
}
