/*
 * Base type for minimap parts, each set up from the minimap renderer, recording into a shared
 * CommandBuffer in update and post-update steps, then released.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Racing.MiniMap
{
    public abstract class IMiniMapComponent : ScriptableObject
    {
        public abstract void Initialize(MiniMapRenderer miniMap);
        public abstract void Release();
        public virtual void UpdateComponent(CommandBuffer buffer) { }
        public virtual void PostUpdateComponent(CommandBuffer buffer) { }
    }
}
