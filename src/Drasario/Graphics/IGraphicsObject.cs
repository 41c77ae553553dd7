/*
 * Contract for struct-backed graphics objects: a default value, a settable local-to-world matrix,
 * and OnRegistered and OnUnregistered hooks.
 */
using Unity.Mathematics;

namespace Drasario.Graphics
{
    public interface IGraphicsObject<TGraphicsObject> where TGraphicsObject : struct
    {
        TGraphicsObject Default { get; }

        float4x4 LocalToWorldMatrix { get; set; }

        void OnRegistered();

        void OnUnregistered();
    }
}
