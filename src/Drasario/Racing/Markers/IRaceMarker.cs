/*
 * Base component for race markers placed along the current track's spline by a normalized time, or
 * at a fixed pose when spline placement is off. Placement waits for the track to be deformed:
 * until then UpdatePosition only subscribes to the static post-deform event, and the handler
 * re-runs it when the event fires. Each placement sets the transform, rebuilds the facing plane
 * and places the marker mesh. On enable the marker looks up its parent RaceChrono and re-places
 * itself when a race mode starts. It shows or hides its mesh as the visibility of its track block
 * changes. The nested Factory builds the concrete marker from race data.
 */
using System;
using Drasario.Core.Game;
using Drasario.RoadGraph;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Game;
using Drasario.TrackCommon;
using Drasario.TrackNetwork;
using UnityEngine;

namespace Drasario.Racing.Markers
{
	public abstract class IRaceMarker : MonoBehaviour
	{
		protected static readonly float ACTIVATION_DISTANCE = 30.0f;

		#region Serialized Variables

		/// <summary>
		/// Normalized position along the track spline in [0, 1], read by GetTransformRoadCenter and
		/// ContiniousTimeToArcTime; writing it through SplineTime or LoadTime re-places the marker,
		/// writing the field directly does not.
		/// </summary>
		[Tooltip("Position of the marker on the spline")]
		[SerializeField]
		[Range(0.0f, 1.0f)]
		private float _time;
		[SerializeField]
		private RaceChrono _raceChrono;
		[SerializeField]
		private bool _positionOnSpline = true;

		#endregion

		#region Private member variables

		private Plane _plane;
		private IRaceMarkerMesh _markerMesh;
		private bool _isLapMarker;
		/// <summary>
		/// -1 means not resolved yet; BlockIndex fills it on the first read after the track is
		/// deformed and keeps it from then on.
		/// </summary>
		private int _blockIndex = -1;
		/// <summary>
		/// Set in OnDestroy so a post-deform callback that still arrives does nothing.
		/// </summary>
		private bool _destroyed;

		#endregion

		#region Public Properties

		public Plane Plane { get { return _plane; } }
		public RaceChrono Chrono { get { return _raceChrono; } }
		public bool IsLapMarker { set { _isLapMarker = value; } get { return _isLapMarker; } }
		/// <summary>
		/// The base ignores writes and always reads false; subclasses may override both accessors.
		/// </summary>
		public virtual bool IsReturnCheckpoint { set { } get { return false; } }
		public float SplineTime
		{
			set
			{
				_time = value;
				UpdatePosition();
			}
			get { return _time; }
		}
		public bool PositionOnSpline { get { return _positionOnSpline; } set { _positionOnSpline = value; } }
		public IRaceMarkerMesh MarkerMesh { get { return _markerMesh; } }

		#endregion

		#region Private Properties

		private int BlockIndex
		{
			get
			{
				// Before deformation this returns -1 without caching, so the nearest-block search
				// runs on the first later read and its result is kept even if the marker moves
				// afterwards.
				if (_blockIndex < 0 && CurrentTrack.Deformed)
				{
                    INearestBlock nearestBlock = CurrentTrack.NewNearestBlock();
					_blockIndex = nearestBlock.Get(transform.position);
				}

				return _blockIndex;
			}
		}

		#endregion

		#region Public Methods

		public void LoadTime(float time)
		{
			_time = time;
			UpdatePosition();
		}

		public void Init()
		{
			_raceChrono = GetComponentInParent<RaceChrono>();
			UpdatePosition();
		}

		public float GetRoadWidth()
		{
			int blockIndex;
			float blockTime;

			// Splits the continuous spline time into the index of the road arc it falls in and the
			// local time inside that arc, which picks the two nodes to blend.
			NearestBlock.ContiniousTimeToArcTime(Track.Current, SplineTime, out blockIndex, out blockTime);

			RoadArc roadArc = Track.Current.RoadGraph.Arcs[blockIndex];
			RoadNode sourceNode = roadArc.SourceNode;
			RoadNode targetNode = roadArc.TargetNode;

			// Left and right each add road and roadside, for the source and the target node,
			// and are blended by the arc-local time.
			float leftSourceWidth = sourceNode.LeftRoadAbsoluteWidth + sourceNode.LeftRoadSideAbsoluteWidth;
			float leftTargetWidth = targetNode.LeftRoadAbsoluteWidth + targetNode.LeftRoadSideAbsoluteWidth;

			float rightSourceWidth = sourceNode.RightRoadAbsoluteWidth + sourceNode.RightRoadSideAbsoluteWidth;
			float rightTargetWidth = targetNode.RightRoadAbsoluteWidth + targetNode.RightRoadSideAbsoluteWidth;

			// Example: source left 4 + 1 = 5, target left 6 + 1 = 7, blockTime 0.25 gives 5.5 for
			// the left side.
			float left = Mathf.Lerp(leftSourceWidth, leftTargetWidth, blockTime);
			float right = Mathf.Lerp(rightSourceWidth, rightTargetWidth, blockTime);

			return (left + right);
		}

		public void GetRoadSideWidths(out float leftRoadWidth, out float rightRoadWidth)
		{
			int blockIndex;
			float blockTime;

			NearestBlock.ContiniousTimeToArcTime(Track.Current, SplineTime, out blockIndex, out blockTime);

			RoadArc roadArc = Track.Current.RoadGraph.Arcs[blockIndex];
			RoadNode sourceNode = roadArc.SourceNode;
			RoadNode targetNode = roadArc.TargetNode;

			// Only the roadside parts are blended here, without the road widths that GetRoadWidth
			// adds.
			float leftSourceRoadSideWidth = sourceNode.LeftRoadSideAbsoluteWidth;
			float leftTargetRoadSideWidth = targetNode.LeftRoadSideAbsoluteWidth;

			float rightSourceRoadSideWidth = sourceNode.RightRoadSideAbsoluteWidth;
			float rightTargetRoadSideWidth = targetNode.RightRoadSideAbsoluteWidth;

			leftRoadWidth = Mathf.Lerp(leftSourceRoadSideWidth, leftTargetRoadSideWidth, blockTime);
			rightRoadWidth = Mathf.Lerp(rightSourceRoadSideWidth, rightTargetRoadSideWidth, blockTime);
		}

		#endregion

		#region Private / Protected Methods

		protected virtual void UpdatePosition()
		{
			// Markers with a fixed pose from their data keep it and are never moved along the
			// spline.
			if(!_positionOnSpline) return;

			if(!CurrentTrack.HasInstance) return;

			// The spline transform is not usable yet, so placement is deferred to OnTrackDeformed;
			// each call made in this state adds another subscription.
			if(!CurrentTrack.Deformed)
			{
				CurrentTrack.StaticPostDeformEvent += OnTrackDeformed;
				return;
			}
			
			UpdateTransformFromSplineTime();
			GeneratePlaneFromTransform();
			UpdateGraphics();
		}

		private void OnTrackDeformed()
		{
			// Unsubscribing first makes each subscription fire once, so later deforms do not
			// re-place the marker through this handler.
			CurrentTrack.StaticPostDeformEvent -= OnTrackDeformed;
			
			// The marker was destroyed before the track was deformed
			if (_destroyed)
			{
				return;
			}

			UpdatePosition();
		}

		public void UpdateGraphics()
		{
			if (!CurrentTrack.HasInstance || !CurrentTrack.Deformed) return;

			if(MarkerMesh != null)
			{
				MarkerMesh.PlaceMesh(_time);
			}
		}

		#endregion

		protected void Start()
		{
			// Searches inactive children too, so a mesh on an inactive child is still found.
			_markerMesh = GetComponentInChildren<IRaceMarkerMesh>(true);
			if(_positionOnSpline) UpdateGraphics();
		}

		protected void OnEnable()
		{
			Init();

			if(GameModeManager.Instance != null)
			{
				// With a race already running the marker is placed now; otherwise it waits for the
				// next game mode start, where OnGameModeStarted re-places it only for a RaceMode.
				if((GameModeManager.Instance.CurrentGameMode is RaceMode) &&
				   (GameModeManager.Instance.CurrentGameMode.CurrentState == IGameMode.State.Active))
				{
					OnGameModeStarted(GameModeManager.Instance.CurrentGameMode);
				}
				else
				{
					GameModeManager.Instance.GameModeStarted += OnGameModeStarted;
				}
			}

			//Update all visibility changes in real time
			CurrentTrack.BlockVisibilityChanged += OnBlockVisibilityChanged;
		}

		protected void OnDisable()
		{
			CurrentTrack.BlockVisibilityChanged -= OnBlockVisibilityChanged;

			if(GameModeManager.HasInstance)
			{
				GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
			}
		}

		protected void OnDestroy()
		{
			// The event is static, so without this the handler would keep this component
			// referenced after destruction.
			CurrentTrack.StaticPostDeformEvent -= OnTrackDeformed;
			
			_raceChrono = null;
			_markerMesh = null;
			_destroyed = true;
		}

		private void OnBlockVisibilityChanged(int blockIndex, bool isVisible)
		{
			if(!CurrentTrack.Deformed)
			{
				return;
			}

			// Only the block under the marker toggles its mesh; BlockIndex is -1 before
			// deformation, which the Deformed check above already screens out.
			if(blockIndex == BlockIndex)
			{
				ShowGraphics(isVisible);
			}
		}

		private void OnGameModeStarted(IGameMode gameMode)
		{
			if(gameMode is RaceMode)
			{
				UpdatePosition();
			}
		}

		#region Static methods


		public static class Factory
		{
			public static IRaceMarker InstantiateRaceMarkerWithData(Transform parent, string name, RaceMarkerData raceMarkerData, GameObject visuals = null)
			{
				GameObject go = new GameObject(name);
				IRaceMarker marker = null;

				// Any marker type other than these three throws NotSupportedException before a
				// component is added.
				switch(raceMarkerData.Type)
				{
					case RaceMarkerType.Checkpoint:
						marker = go.AddComponent<RaceCheckpoint>();
						break;
					case RaceMarkerType.RaceStart:
						marker = go.AddComponent<RaceStart>();
						break;
					case RaceMarkerType.RaceEnd:
						marker = go.AddComponent<RaceEnd>();
						break;
					default:
						throw new NotSupportedException();
				}

				// The visuals prefab is copied under the marker, where the child search in Start
				// can find an IRaceMarkerMesh in it.
				if(visuals != null)
				{
					Instantiate(visuals, marker.transform);
				}

				marker.InitWithRaceMarkerData(raceMarkerData);
				// The pose is set before parenting; passing true keeps that world pose under the
				// new parent.
				go.transform.SetParent(parent, true);
				// AddComponent enabled the marker while it had no parent, so the lookup in
				// OnEnable found no chrono; it is repeated now that the parent is set.
				marker._raceChrono = marker.GetComponentInParent<RaceChrono>();

				return marker;
			}
		}

		#endregion

		#region Private methods

		private void InitWithRaceMarkerData(RaceMarkerData raceMarkerData)
		{
			_time = raceMarkerData.SplineTime;
			_positionOnSpline = raceMarkerData.PositionOnSpline;

			if(_positionOnSpline)
			{
				UpdateTransformFromSplineTime();
			}
			else
			{
				transform.SetPositionAndRotation(raceMarkerData.Position, raceMarkerData.Orientation);
			}

			GeneratePlaneFromTransform();
		}

		private void ShowGraphics(bool show)
		{
			if(_markerMesh != null)
			{
				_markerMesh.gameObject.SetActive(show);
			}
		}

		private void GeneratePlaneFromTransform()
		{
			// The normal is the marker's forward axis through its position; it is rebuilt after
			// every move so Plane matches the transform.
			_plane = new Plane(transform.forward, transform.position);
		}

		private void UpdateTransformFromSplineTime()
		{
			var transformningg = CurrentTrack.GetTransformRoadCenter(_time);

			Transform t = transform;
			// Position and rotation come from the road-center matrix at _time, and local scale is
			// forced to one.
			t.SetPositionAndRotation(transformningg.GetPosition(),PivotDeformer.QuaternionFromMatrix(transformningg));
			t.localScale = Vector3.one;			
		}
		#endregion
	}
}
