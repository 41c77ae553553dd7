/*
 * Progression modes for parts within a part type; None is zero and the default.
 */
namespace Drasario.Racing.Catalogs
{
    public enum PartTypePartsProgression
    {
        None = 0,
        Linear = 1,
        LinearCumulative = 2,
        Open = 3
    }
}
