/*
 * Applies an FMOD reverb snapshot while tracked actors are inside the triggers. It starts the
 * snapshot on an actor's first entry, stops it on the last exit, and stops it when the object is
 * destroyed.
 */
using Drasario.Common;
using Drasario.Core.Audio.FMOD;
using Drasario.Game.Actor;
using FMODUnity;
using UnityEngine;

namespace Drasario.GCU3.Game
{
    /// <summary>
    /// Generic Event to start and stop reverb snapshot
    /// </summary>
    public sealed class ReverbGenericTriggerEvent : IGenericTriggerEvent
    {
        [SerializeField]
        private EventReference _reverbSnapshotRef;

        // IGenericTriggerEvent -------------------------------------

        protected override void OnDestroy()
        {
            // Every call is skipped when no FMOD audio manager exists or the snapshot reference is
            // empty; the snapshot is keyed by this component.
            if(AudioManagerFMOD.HasInstance && !_reverbSnapshotRef.IsNull)
            {
                GCU3.Audio.GCU3AudioManager.Instance.TryStopReverbSnapshot(this);
            }
            
            base.OnDestroy();
        }

        protected override void _OnTriggerEnter(IActor actor)
        {
            if(AudioManagerFMOD.HasInstance && !_reverbSnapshotRef.IsNull)
            {
                GCU3.Audio.GCU3AudioManager.Instance.TryStartReverbSnapshot(this, _reverbSnapshotRef);
            }
        }

        protected override void _OnTriggerExit(IActor actor)
        {
            if(AudioManagerFMOD.HasInstance && !_reverbSnapshotRef.IsNull)
            {
                GCU3.Audio.GCU3AudioManager.Instance.TryStopReverbSnapshot(this);
            }
        }
    }
}
