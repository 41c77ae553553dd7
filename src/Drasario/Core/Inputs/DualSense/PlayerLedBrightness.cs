/*
 * Three player LED brightness levels; default value is High.
 */
namespace Drasario.Core.Inputs.DualSense
{
    public enum PlayerLedBrightness
    {
        High,
        Medium,
        Low
    };
}
