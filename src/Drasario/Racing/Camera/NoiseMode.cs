/*
 * Camera noise sources; Velocity is first and so the default value.
 */
namespace Drasario.Racing.Camera
{
    public enum NoiseMode
    {
        Velocity,
        Rumble,
        Shock,
        Drift,
        Turbulence
    }
}
