/*
 * Holds an array of per-material extra physics information as blob data.
 */
using Unity.Collections;
using Unity.Entities;

namespace Drasario.Physics.DOTS {
public struct PhysicsMaterialExtraInfosBlob {
    public BlobArray<PhysicsMaterialExtraInfo> Values;
}
}
