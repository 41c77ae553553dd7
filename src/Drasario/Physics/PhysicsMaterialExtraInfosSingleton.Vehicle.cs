/*
 * A singleton asset that stores the default physics material extra infos and converts them into
 * the blob form that DOTS code reads.
 */
using UnityEngine;

namespace Drasario.Physics {
[CreateAssetMenu(fileName = "PhysicsMaterialExtraInfosSingleton", menuName = "Drasario/Singleton/PhysicsMaterialExtraInfos", order = 0)]
public class PhysicsMaterialExtraInfosSingleton : Common.SingletonScriptableObject<PhysicsMaterialExtraInfosSingleton> {
    public PhysicsMaterialExtraInfos DefaultPhysicsMaterialExtraInfos;

    public DOTS.PhysicsMaterialExtraInfosBlob GetDefaultPhysicsMaterialExtraInfosBlob() {
        // Each call runs a fresh conversion with the Persistent allocator, so the result lives
        // until it is disposed.
        return DefaultPhysicsMaterialExtraInfos.ConvertToBlob(Unity.Collections.Allocator.Persistent);
    }
}
}
