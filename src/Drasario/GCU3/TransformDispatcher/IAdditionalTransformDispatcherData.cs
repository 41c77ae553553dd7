using FMODUnity;

using UnityEngine;

namespace Drasario.GCU3.TransformDispatcher
{
    /// <summary>
    /// Marker base for optional modules attached to transform dispatch settings.
    /// </summary>
    public abstract class IAdditionalTransformDispatcherData : ScriptableObject
    {
        
    }

    /// <summary>
    /// Add this as additional module when you create a TransformDispatcherParameters inside a TransformDispatcher.
    /// Will active snapshot when the characters who uses is dispatched.
    /// </summary>
    public sealed class SnapshotAdditionalTransformDispatcherData : IAdditionalTransformDispatcherData
    {
        [SerializeField]
        private EventReference _hotspotSnapshotEventRef;
        public EventReference HotspotSnapshotEventRef => _hotspotSnapshotEventRef;
    }
}
