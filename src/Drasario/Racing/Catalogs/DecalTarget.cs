/*
 * Decal targets; BodyComplete is the only member and so also the default.
 */
namespace Drasario.Racing.Catalogs
{
    public enum DecalTarget
    {
        BodyComplete
    }
}
