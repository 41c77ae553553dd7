/*
 * Keeps the camera's position on the road graph and provides per-block visibility notifications.
 * Each update seeds a nearest-spline search with the last location stored for that camera's
 * instance id, then stores the new result. The per-frame update does nothing when disabled, in
 * editor mode, or before the track is deformed. The base Initialize and
 * UpdateMultiCameraVisibility do nothing, and derived classes report changes through
 * NotifyVisibilityChanged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Drasario.TrackCommon;
using Drasario.Serialization;
using Drasario.Common;
using Drasario.RoadGraph;

namespace Drasario.TrackNetwork
{
	/// <summary>
	/// Two index sets, one for root meshes and one for blocks, emptied together by Clear.
	/// </summary>
	public class CameraBlocks
	{
		public HashSet<int> RootMeshIndexes = new HashSet<int>();
		public HashSet<int> BlockIndexes = new HashSet<int>();

		/// <summary>
		/// Clear the indexes.
		/// </summary>
		public void Clear()
		{
			RootMeshIndexes.Clear();
			BlockIndexes.Clear();
		}
	}

	public class TrackVisibility : TrackPartComponent
	{
		bool _enabled;
		protected SplineLocation _cameraLocation;
		/// <summary>
		/// Keyed by camera instance id, with room expected for 8 cameras.
		/// </summary>
		protected readonly CameraLocationTracker _locationTracker = new CameraLocationTracker(ExpectedCameraCount);
		protected Action<int, bool> _visibilityChanged;

		protected const int ExpectedCameraCount = 8;
		/// <summary>
		/// Used when there is no main camera, so location seeding still has a key.
		/// </summary>
		protected const int NoCameraId = 0;

		public bool Enabled { get => _enabled; set => _enabled = value; }

		public SplineLocation CameraLocation { get => _cameraLocation; }

		[HideInInspector]

		public int CameraNearestBlockIndex
		{
			// Returns the Index of the parent of the road graph arc under the camera location.
			get => _track.RoadGraph.Arcs[_cameraLocation.ArcIndex].GetParent().Index;
		}

		public event Action<int, bool> VisibilityChanged
		{
			// Removing before adding keeps a handler from being registered twice.
			add { _visibilityChanged -= value; _visibilityChanged += value; }
			remove { _visibilityChanged -= value; }
		}


		public void Update(Vector3 position, Vector3 forward)
		{
			Camera currentCamera = TrackCommon.CurrentTrack.CameraMain;
			Update(currentCamera != null ? currentCamera.GetInstanceID() : NoCameraId, position, forward);
		}

		public virtual void Update(int cameraInstanceId, Vector3 position, Vector3 forward)
		{
			UpdateCameraLocation(cameraInstanceId, position);
		}

		protected virtual void UpdateCameraLocation(int cameraInstanceId, Vector3 position)
		{
			SplineLocation seed = _locationTracker.GetSeed(cameraInstanceId);
			_cameraLocation = NearestSpline.GetNearest(_track.RoadGraph, position, seed);
			_locationTracker.Store(cameraInstanceId, _cameraLocation);
		}

		public void ForceUpdate(Camera camera = null)
		{
			CustomCameraUpdate(camera);
		}

		protected override void Update()
		{
			CustomCameraUpdate();
		}

		private void CustomCameraUpdate(Camera camera = null)
		{
			if (!Enabled)
			{
				return;
			}
			if (TrackTools.EditorMode)
			{
				return;
			}
			if (!_track.Deformer.Deformed)
			{
				return;
			}

			Camera currentCamera = camera == null ? TrackCommon.CurrentTrack.CameraMain : camera;
			if (currentCamera != null)
			{
				Update(currentCamera.GetInstanceID(), currentCamera.transform.position, currentCamera.transform.forward);
			}
		}

		public virtual void Initialize() { }

		public virtual void UpdateMultiCameraVisibility() { }

		/// <summary>
		/// Expands a root block index into its topology and calls the handler once per block with
		/// that block's Index. The delegate is copied to a local before it is checked and used.
		/// </summary>
		protected void NotifyVisibilityChanged(int rootBlockIndex, bool visible)
		{
			Action<int, bool> handler = _visibilityChanged;
			if (handler != null)
			{
				NodeLinkCollection<Block> blocks = _track.BlocksMerger.Topologies[rootBlockIndex];
				for (int i = 0; i < blocks.Count; ++i)
				{
					handler(blocks[i].Index, visible);
				}
			}
		}
	}
}
