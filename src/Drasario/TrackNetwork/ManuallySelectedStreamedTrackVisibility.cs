/*
 * Drives per-trunk visibility for a streamed track from camera positions, then applies the result
 * to the merged trunk meshes. Initialize sizes one activation flag per trunk association and fills
 * the block-to-trunk data. The camera overload of Update runs the base camera logic and then
 * applies the flags. UpdateMultiCameraVisibility clears every flag, enables the trunks around each
 * active camera's nearest trunk, and then applies. Applying activates or deactivates each trunk's
 * GameObject and notifies listeners only when its state actually changes.
 */
using System.Collections.Generic;
using Drasario.RoadGraph;
using Drasario.TrackCommon;
using Unity.Profiling;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    public class ManuallySelectedStreamedTrackVisibility : IManuallySelectedTrackVisibility
    {
        public override void Initialize()
        {
            base.Initialize();
            // Capacity is the block count, so the list is sized once for the whole track.
            _containingCameraBlocks = new List<ArcList<RoadArc>>(_track.Blocks.Count);
            // One flag per association; a null association list gives an empty flag array.
            if (_trunkToTrunksAssociations != null)
                _trunkActivationStates = new bool[_trunkToTrunksAssociations.Associations?.Count ?? 0];

            InitializeBlocksInTrunks(_track, _blocksInTrunks);
        }

        /// <summary>
        /// The per-frame hook is deliberately empty: visibility here changes only through the
        /// camera overload of Update and through UpdateMultiCameraVisibility.
        /// </summary>
        protected override void Update() { }

        public override void Update(int cameraInstanceId, Vector3 position, Vector3 forward)
        {
            using var _ = new ProfilerMarker("ManuallySelectedStreamedTrackVisibility.Update(Vector3, Vector3)").Auto();

            base.Update(cameraInstanceId, position, forward);
            UpdateTrunksGameObjectsActiveStatesAndNotifyVisibilityChanged();
        }

        protected override void OnDestroy()
        {
            _trunkActivationStates = null;
            if (_containingCameraBlocks != null)
            {
                _containingCameraBlocks.Clear();
                _containingCameraBlocks = null;
            }
            base.OnDestroy();
        }

        public override void UpdateMultiCameraVisibility()
        {
            CurrentTrack.GetActiveCameras(_activeCameras, _raceForwards);
            var cameras = _activeCameras.Count;
            // With no active camera nothing is touched, so every trunk keeps its current state.
            if(cameras > 0)
            {
                // Clearing first means a trunk stays off unless at least one camera enables it.
                DisableAllTrunks();
                for(var i = 0; i < cameras; ++i)
                {
                    var activeCamera = _activeCameras[i];
                    var instanceID = activeCamera.GetInstanceID();
                    UpdateCameraLocation(instanceID, activeCamera.transform.position);
                    // CameraNearestBlockIndex is read right after UpdateCameraLocation for this
                    // camera, so each camera's own position is used for its lookup.
                    var nearestTrunkFromCameraBlockIndex = GetNearestTrunkIndexFromBlock(CameraNearestBlockIndex);
                    if(nearestTrunkFromCameraBlockIndex >= 0)
                    {
                        EnableTrunksRegardingNearestTrunkFromCamera(nearestTrunkFromCameraBlockIndex);
                    }
                }
                UpdateTrunksGameObjectsActiveStatesAndNotifyVisibilityChanged();
            }
        }

        /// <summary>
        /// Child i of RootBlockMeshes is taken as trunk i's GameObject. A trunk whose flag already
        /// matches activeSelf is skipped, so it is neither toggled nor reported.
        /// </summary>
        private void UpdateTrunksGameObjectsActiveStatesAndNotifyVisibilityChanged()
        {
            var blocksMergerRootBlockMeshes = _track.BlocksMerger.RootBlockMeshes;
            
            //update trunks visibility
            for(var i = 0; i < _trunkActivationStates.Length; i++)
            {
                var trackTrunkGameObject = blocksMergerRootBlockMeshes.GetChild(i).gameObject;
                var newActiveSelf = _trunkActivationStates[i];
                if (trackTrunkGameObject.activeSelf != newActiveSelf)
                {
                    trackTrunkGameObject.SetActive(newActiveSelf);
                    NotifyVisibilityChanged(i, newActiveSelf);
                }
            }
        }
        
        /// <summary>
        /// These buffers are reused and refilled by GetActiveCameras on each multi-camera update,
        /// which avoids a new list every call.
        /// </summary>
        private List<Camera> _activeCameras = new List<Camera>();
        private List<Vector3> _raceForwards = new List<Vector3>();
    }
}
