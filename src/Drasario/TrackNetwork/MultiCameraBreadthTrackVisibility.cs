/*
 * Runs the breadth-first visibility once for each active camera every frame and keeps, per camera
 * instance ID, the root meshes and blocks that camera reached. The shared flag list is reset once,
 * filled by every camera's search and then applied, so a root mesh stays on while any camera
 * reaches it. Render-time queries call PrepareCameraVisibility first to select a camera, then read
 * that camera's record. Cameras missing since the previous frame lose their record and their
 * tracked location.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.TrackCommon;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    /// <summary>
    /// This class is an extension of BreadthTrackVisibility and implement it to manage multiple camera simultaneously.
    /// </summary>
    public class MultiCameraBreadthTrackVisibility : BreadthTrackVisibility, ICameraVisibilitySource
    {
        /// <summary>
        /// This list and _raceForwards are filled together by GetActiveCameras, so entry i of each
        /// belongs to the same camera.
        /// </summary>
        private List<Camera> _activeCameras;
        private List<Vector3> _raceForwards;

        public Dictionary<int, CameraBlocks> CameraBlocks
        {
            get { return _cameraBlocks; }
        }
        /// <summary>
        /// Keyed by camera instance ID; an entry is created on a camera's first update and removed
        /// once that camera is absent for a frame.
        /// </summary>
        private Dictionary<int, CameraBlocks> _cameraBlocks;
    
        public bool EnableCameraRaceForward
        {
            get { return _enableCameraRaceForward; }
            set { _enableCameraRaceForward = value; }
        }
        private int _currentCameraInstanceID;
        /// <summary>
        /// When true, each camera's search uses the race forward vector supplied with it instead of
        /// its transform's forward.
        /// </summary>
        private bool _enableCameraRaceForward = true;

        /// <summary>
        /// Instance IDs handled this frame and in the frame before; comparing the two lists finds
        /// cameras that dropped out.
        /// </summary>
        private List<int> _updatedCameras;
        private List<int> _previousFrameUpdatedCameras;
        public MultiCameraBreadthTrackVisibility() : base()
        {
            
        }

        public override void Initialize()
        {
            base.Initialize();
            
            _activeCameras = new List<Camera>();
            _raceForwards = new List<Vector3>();
            _updatedCameras = new List<int>();
            _previousFrameUpdatedCameras = new List<int>();
            _cameraBlocks = new Dictionary<int, CameraBlocks>();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            
            _activeCameras = null;
            _raceForwards = null;
            _updatedCameras = null;
            _previousFrameUpdatedCameras = null;
            _cameraBlocks = null;
        }
        
        private int _cullingCameraId;
        public bool PrepareCameraVisibility(Camera camera)
        {
            // The ID is kept for the query calls that follow; false means this camera has no
            // record yet.
            _cullingCameraId = camera.GetInstanceID();
            return _cameraBlocks != null && _cameraBlocks.ContainsKey(_cullingCameraId);
        }
        public bool IsRootMeshVisible(int rootMeshIndex)
        {
            CameraBlocks cameraBlocks;
            // With no record for the selected camera every root mesh counts as visible, so an
            // unknown camera never hides geometry.
            return !_cameraBlocks.TryGetValue(_cullingCameraId, out cameraBlocks) || cameraBlocks.RootMeshIndexes.Contains(rootMeshIndex);
        }
        public void FillAdditionalRendererBlocks(HashSet<int> blocks)
        {
            CameraBlocks cameraBlocks;
            // Adds nothing when the selected camera has no record.
            if (_cameraBlocks.TryGetValue(_cullingCameraId, out cameraBlocks))
            {
                blocks.UnionWith(cameraBlocks.BlockIndexes);
            }
        }
        public void FillBillboardVisibleBlocks(HashSet<int> blocks)
        {
            CameraBlocks cameraBlocks;
            if (_cameraBlocks.TryGetValue(_cullingCameraId, out cameraBlocks))
            {
                blocks.UnionWith(cameraBlocks.BlockIndexes);
            }
        }

        protected override void Update()
        {
            // Work is skipped while disabled, in editor mode, before the track is deformed, or
            // with no active camera; flags and records then keep their last state.
            if(!Enabled)
            {
                return;
            }

            if(TrackTools.EditorMode)
            {
                return;
            }

            if(!_track.Deformer.Deformed)
            {
                return;
            }

            CurrentTrack.GetActiveCameras(_activeCameras, _raceForwards);
            if(_activeCameras.Count > 0)
            {
                InternalUpdate();
            }
        }

        private void InternalUpdate()
        {
            // Flags are reset once per frame, not once per camera, so every camera's search adds
            // to the same flags.
            ResetActiveBlocks();
            _previousFrameUpdatedCameras.Clear();
            // Last frame's IDs are copied before the list is rebuilt, for use by
            // CleanOutDatedCameras.
            _previousFrameUpdatedCameras.AddRange(_updatedCameras);

            _updatedCameras.Clear();
            for (int i = 0; i < _activeCameras.Count; i++)
            {
                Camera current = _activeCameras[i];
                UpdateActiveCamera(i);
                _updatedCameras.Add(current.GetInstanceID());
            }

            ActivateBlocks();
            CleanOutDatedCameras();
        }

        private void UpdateActiveCamera(int activeCameraIndex)
        {
            Camera activeCamera = _activeCameras[activeCameraIndex];
            _currentCameraInstanceID = activeCamera.GetInstanceID();
            Vector3 activeCameraForward = _enableCameraRaceForward ? _raceForwards[activeCameraIndex] : activeCamera.transform.forward;

            // The location is updated first because GatherCameraLocationInformations reads
            // CameraNearestBlockIndex for this camera.
            UpdateCameraLocation(_currentCameraInstanceID, activeCamera.transform.position);

            int startBlockIndex = GatherCameraLocationInformations(activeCameraForward);

            // The record must exist and be empty before VisitGraph, because ActivateRootMesh
            // writes into it during the search.
            if(!_cameraBlocks.ContainsKey(_currentCameraInstanceID))
            {
                _cameraBlocks.Add(_currentCameraInstanceID, new CameraBlocks());
            }
            _cameraBlocks[_currentCameraInstanceID].Clear();

            VisitGraph(startBlockIndex);
        }

        /// <summary>
        /// Clean the camera which are no longer used in the frame before '_previousFrameUpdatedCameras' top clean the tracker and list after all
        /// the camera update of the current frame.
        /// </summary>
        private void CleanOutDatedCameras()
        {
            for (int i = 0; i < _previousFrameUpdatedCameras.Count; i++)
            {
                // A camera seen last frame but not this one loses its tracked location and its
                // block record.
                if (!_updatedCameras.Contains(_previousFrameUpdatedCameras[i]))
                {
                    _locationTracker.Remove(_previousFrameUpdatedCameras[i]);
                    _cameraBlocks.Remove(_previousFrameUpdatedCameras[i]);
                }
            }
            // Cleared so that later calls to ActivateRootMesh do not write into the last camera's
            // record.
            _currentCameraInstanceID = 0;
        }

        protected override void ActivateRootMesh(Block block)
        {
            // Sets the shared flag as the base version does, and also records the root mesh and
            // block for the camera being searched.
            int rootMeshIndex = _track.BlocksMerger.GetRootMeshIndex(block.Index);
            _activesRootMeshes[rootMeshIndex] = true;
            if(_cameraBlocks.ContainsKey(_currentCameraInstanceID))
            {
                CameraBlocks cameraBlocks = _cameraBlocks[_currentCameraInstanceID];
                cameraBlocks.RootMeshIndexes.Add(rootMeshIndex);
                cameraBlocks.BlockIndexes.Add(block.Index);
            }
        }
    }
}
