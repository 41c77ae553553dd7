/*
 * Builds one static mesh of quads that mark race markers on the minimap, then draws it every frame
 * with an identity matrix. Initialize reads the current race mode's chrono markers, keeps those
 * allowed by the start, checkpoint and end display flags, and passes them to GenerateMesh. If
 * there is no race mode, no chrono or markers, or markers are hidden, no mesh is built and
 * UpdateComponent draws nothing. Every position and direction passes through TransformPosition or
 * TransformVector, which apply the flattening for non-3D minimap modes.
 */
namespace Drasario.Racing.MiniMap
{
#region Using Directives

using System.Collections.Generic;
using Drasario.Graphics;
using Drasario.Racing.Markers;
using Drasario.RoadGraph;
using Drasario.TrackCommon;
using Drasario.TrackNetwork;

using UnityEngine;
using UnityEngine.Rendering;

#endregion

	/// <summary>
	/// Describes a marker renderer
	/// </summary>
	public class MiniMapRacePointsRenderer : IMiniMapComponent
	{
		[SerializeField]
		private float _startEndWidth = 5;

		[SerializeField]
		private float _startEndHeight = 4;

		[SerializeField]
		private float _checkpointWidth = 4;

		[SerializeField]
		private float _checkpointHeight = 3;

		[SerializeField]
		private Material _material;

		[SerializeField]
		private bool _displayStart = true;

		[SerializeField]
		private bool _displayCheckpoints;

		[SerializeField]
		private bool _displayEnd = true;

		private Mesh _mesh;
		private MiniMapRenderer.MiniMapMode _mode = MiniMapRenderer.MiniMapMode.ThreeDimension;

		public override void Initialize(MiniMapRenderer miniMap)
		{
			Game.RaceMode raceMode = Core.Game.GameModeManager.Instance.CurrentGameMode as Game.RaceMode;

			// Returning here leaves _mode and the material untouched and _mesh null, which
			// UpdateComponent checks before drawing.
			if(raceMode == null || raceMode.RaceModeSettings.Chrono == null || raceMode.RaceModeSettings.Chrono.Markers == null || !raceMode.ShowRaceMarkers)
			{
				return;
			}

			_mode = miniMap.Mode;
			_material.SetInt("_ZWrite", 0);

			List<IRaceMarker> markersToDraw = new List<IRaceMarker>();
			
			// A marker matching none of the enabled flags is skipped. The chrono list order is
			// kept, which matters because GenerateMesh gives index 0 the start and end size.
			foreach(IRaceMarker marker in raceMode.RaceModeSettings.Chrono.Markers)
			{
				if(_displayStart && marker is RaceStart)
				{
					markersToDraw.Add(marker);
				}
				else if(_displayCheckpoints && marker is RaceCheckpoint)
				{
					markersToDraw.Add(marker);
				}
				else if(_displayEnd && marker is RaceEnd)
				{
					markersToDraw.Add(marker);
				}
			}

			if(markersToDraw != null && markersToDraw.Count > 0)
			{
				_mesh = GenerateMesh(markersToDraw);
			}
		}

		public override void Release()
		{
			Destroy(_mesh);
			_mesh = null;
		}

		public override void UpdateComponent(CommandBuffer buffer)
		{
			if(_mesh != null)
			{
				buffer.DrawMesh(_mesh, Matrix4x4.identity, _material);
			}
		}

		private Vector3 TransformPosition(Vector3 inputPosition)
		{
			if(_mode != MiniMapRenderer.MiniMapMode.ThreeDimension)
			{
				// Heights are scaled to 1% and raised by 0.1, as for the player quad, so y = 20
				// becomes 0.3.
				inputPosition.y *= 0.01f;
				inputPosition.y += 0.1f;
			}

			return inputPosition;
		}

		private Vector3 TransformVector(Vector3 inputVector)
		{
			if(_mode != MiniMapRenderer.MiniMapMode.ThreeDimension)
			{
				// Dropping the vertical part and renormalizing keeps the direction on the flat
				// map; a purely vertical vector becomes zero.
				inputVector.y = 0.0f;
				inputVector.Normalize();
			}

			return inputVector;
		}

		private Mesh GenerateMesh(List<IRaceMarker> markers)
		{
			RoadGraph track = ((TrackGraph)Track.Current).RoadGraph;
			int markerCount = markers.Count;

			Mesh mesh = new Mesh
			{
				name = "Minimap race points mesh"
			};

			// Each marker gets four vertices and two triangles, so the arrays are four and six
			// times the marker count.
			Vector3[] vertices = new Vector3[4 * markerCount];
			Vector2[] uvs = new Vector2[4 * markerCount];
			Color[] colors = new Color[4 * markerCount];
			int[] triangles = new int[6 * markerCount];

			int currentVertexId = 0;

			for(int i = 0; i < markerCount; ++i)
			{
				// The first drawn marker and any lap marker use the larger start and end size and
				// the v range 0.5 to 1; the others use the checkpoint size and v 0 to 0.5.
				bool isRaceMarker = i == 0 || markers[i].IsLapMarker;

				// The road-center transform at the marker's spline time gives the marker's center
				// point and the forward direction of the track.
				Matrix4x4 transform = CurrentTrack.GetTransformRoadCenter(markers[i].SplineTime);

				Vector3 localLeftPosition = transform.MultiplyPoint3x4(Vector3.zero);
				Vector3 localLeftForward = TransformVector(transform.MultiplyVector(Vector3.forward).normalized);

				// The nearest road graph arc to that center supplies the Bezier time used to find
				// both road edges.
				SplineLocation splineLocation = NearestSpline.GetNearest(track, localLeftPosition);
				float localBezierTime = splineLocation.BezierTime;

				localLeftPosition = TransformPosition(localLeftPosition);
				Vector3 localLeftRight = TransformPosition(track.Arcs[splineLocation.ArcIndex].GetRoadSideLeftPosition(localBezierTime));
				// Unit direction from the road center out to the left edge.
				Vector3 localLeftRightDiff = TransformVector((localLeftRight - localLeftPosition).normalized);
				
				Vector3 localRightPosition = TransformPosition(track.Arcs[splineLocation.ArcIndex].GetRoadSideRightPosition(localBezierTime));
				// Unit direction from the road center out to the right edge.
				Vector3 localRightRight = TransformVector((localRightPosition - localLeftPosition).normalized);
				
				float width = isRaceMarker ? _startEndWidth : _checkpointWidth;
				float height = isRaceMarker ? _startEndHeight : _checkpointHeight;
				
				// Each corner is a road edge pushed outward by width along its side direction and
				// moved height forward or back along the track. Vertices 0 and 2 sit on the right
				// edge, and 1 and 3 on the left.
				vertices[currentVertexId] = localRightPosition + localLeftForward * height + localRightRight * width;
				vertices[currentVertexId + 1] = localLeftRight + localLeftForward * height + localLeftRightDiff * width;
				vertices[currentVertexId + 2] = localRightPosition - localLeftForward * height + localRightRight * width;
				vertices[currentVertexId + 3] = localLeftRight - localLeftForward * height + localLeftRightDiff * width;

				uvs[currentVertexId] = new Vector2(0, isRaceMarker ? 0.5f : 0);
				uvs[currentVertexId + 1] = new Vector2(1, isRaceMarker ? 0.5f : 0);
				uvs[currentVertexId + 2] = new Vector2(0, isRaceMarker ? 1 : 0.5f);
				uvs[currentVertexId + 3] = new Vector2(1, isRaceMarker ? 1 : 0.5f);

				colors[currentVertexId] = Color.white;
				colors[currentVertexId + 1] = Color.white;
				colors[currentVertexId + 2] = Color.white;
				colors[currentVertexId + 3] = Color.white;
				
				// Triangles (1, 0, 2) and (2, 3, 1) cover the quad.
				triangles[i * 6] = currentVertexId + 1;
				triangles[i * 6 + 1] = currentVertexId;
				triangles[i * 6 + 2] = currentVertexId + 2;
				triangles[i * 6 + 3] = currentVertexId + 2;
				triangles[i * 6 + 4] = currentVertexId + 3;
				triangles[i * 6 + 5] = currentVertexId + 1;

				currentVertexId += 4;
			}

			mesh.vertices = vertices;
			mesh.triangles = triangles;
			mesh.uv = uvs;
			mesh.colors = colors;

			return mesh;
		}
	}
}
