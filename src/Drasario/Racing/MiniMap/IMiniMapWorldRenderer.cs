/*
 * Abstract subtype of the minimap component base that adds no members.
 */
namespace Drasario.Racing.MiniMap
{
    public abstract class IMiniMapWorldRenderer : IMiniMapComponent
    {
    }
}
