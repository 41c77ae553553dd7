// Stand-in for Unity Entities Graphics (Unity.Rendering): not the package; the game imports the namespace
// and names nothing in it, so only this tag (which hides an entity from rendering) is here; nothing draws.
using Unity.Entities;

namespace Unity.Rendering
{
    public struct DisableRendering : IComponentData { }
}
