/*
 * Braking modes: none, coasting or braking. The zero value None is what a default-initialised
 * field holds.
 */
namespace Drasario.Ai.DOTS
{
    public enum BrakingStrategy
    {
        None = 0,
        Coast,
        Braking,
    }
}
