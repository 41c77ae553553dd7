/*
 * Empty abstract base; shader appliers and zoned paints pass paint settings around as this type.
 */
namespace Drasario.Racing.Catalogs
{
    public abstract class IPaintSettings
    {
    }
}
