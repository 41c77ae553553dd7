/*
 * Builds and draws the minimap road meshes from a road graph. Initialize picks the arcs: from the
 * current Track it splits them into those on the applied race path and the rest; with no track,
 * every arc of the first RoadComponent found counts as on-path. It then drops arcs rejected by
 * IsArcValid, sorts each group by height and bakes one mesh per group in the configured style.
 * UpdateComponent records both meshes into a command buffer on each call, and Release destroys
 * them. The builders write quad strips sampled along each arc into shared arrays, advancing vertex
 * and index offsets passed by reference.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using Drasario.RoadGraph;
using Drasario.Racing.Game;
using Drasario.TrackCommon;
using Drasario.TrackNetwork;

namespace Drasario.Racing.MiniMap
{
	public class MiniMapRoadGraphRenderer : IMiniMapWorldRenderer
	{
		#region Serialized Member Variables

		/// <summary>
		/// Vertex colors baked into the meshes: road and roadside for arcs on the applied race
		/// path, and the dimmer pair for the rest.
		/// </summary>
		[SerializeField] private Color _roadOnPathColor = new Color(1, 1, 1, 1);
		[SerializeField] private Color _roadSideOnPathColor = new Color(0.7f, 0.7f, 0.7f, 1);
		[SerializeField] private Color _roadOffPathColor = new Color(0.5f, 0.5f, 0.5f, 1);
		[SerializeField] private Color _roadSideOffPathColor = new Color(0.4f, 0.4f, 0.4f, 1);

		[SerializeField] private Material _offPathMaterial;
		[SerializeField] private Material _onPathMaterial;
		/// <summary>
		/// Samples taken along each arc; n samples give n - 1 quads per strip.
		/// </summary>
		[SerializeField] private int _stepCountOnPath = 10;
		[SerializeField] private int _stepCountOffPath = 6;
		[SerializeField] private RoadMeshStyle _onPathStyle = RoadMeshStyle.RoadWithSides;
		[SerializeField] private RoadMeshStyle _offPathStyle = RoadMeshStyle.RoadOnly;

		#endregion

		#region Member Variables

		/// <summary>
		/// Set in Initialize; without a current Track the arcs come from a RoadComponent instead.
		/// </summary>
		private bool _useTrack = true;
		/// <summary>
		/// Any mode other than ThreeDimension makes TransformPosition flatten heights.
		/// </summary>
		private MiniMapRenderer.MiniMapMode _mode = MiniMapRenderer.MiniMapMode.ThreeDimension;

		private Mesh _offPathMesh;
		private Mesh _onPathMesh;

		private enum RoadMeshStyle
		{
			RoadOnly,
			RoadWithSides
		}

		#endregion

		public override void Initialize(MiniMapRenderer miniMap)
		{
			_mode = miniMap.Mode;
			_useTrack = Track.Current != null;

			List<RoadArc> validOnPathArcs = new List<RoadArc>();
			List<RoadArc> validOffPathArcs = new List<RoadArc>();

			if(_useTrack)
			{
				GetValidArcsFromTrack(validOnPathArcs, validOffPathArcs);
			}
			else
			{
				GetValidArcsFromRoadComponent(validOnPathArcs, validOffPathArcs);
			}

			GenerateMeshes(validOnPathArcs, validOffPathArcs);
		}

		private void GetValidArcsFromRoadComponent(List<RoadArc> validOnPathArcs, List<RoadArc> validOffPathArcs)
		{
			// All arcs of the first RoadComponent found become on-path and the off-path list stays
			// empty; with none found both lists stay empty and no mesh is built.
			RoadComponent roadComponent = FindObjectOfType<RoadComponent>();

			if(roadComponent != null)
			{
				validOnPathArcs.AddRange(roadComponent.RoadGraph.Arcs.ToList());
			}
		}

		private void GetValidArcsFromTrack(List<RoadArc> validOnPathArcs, List<RoadArc> validOffPathArcs)
		{
			Track currentNetwork = Track.Current;

			if(currentNetwork != null)
			{
				var currentlyAppliedArcs = GetCurrentlyAppliedRaceArcs(currentNetwork);

				var offPathArcs = new List<RoadArc>();

				// Graph arcs not on the race path form the off-path group; Contains scans the
				// whole path list for each graph arc.
				if(currentlyAppliedArcs != null)
				{
					int count = currentNetwork.RoadGraph.Arcs.Count;
					for(int i = 0; i < count; i++)
					{
						var arc = currentNetwork.RoadGraph.Arcs[i];

						if(!currentlyAppliedArcs.Contains(arc))
						{
							offPathArcs.Add(arc);
						}
					}
				}
				else
				{
					// With no applied race path every arc counts as on-path and the off-path group
					// stays empty.
					currentlyAppliedArcs = currentNetwork.RoadGraph.Arcs.ToList();
				}

				TrackRaces trackRaces = currentNetwork.GetComponent<TrackRaces>();

				int currentlyAppliedArcsCount = currentlyAppliedArcs.Count;
				for(int i = 0; i < currentlyAppliedArcsCount; i++)
				{
					var arc = currentlyAppliedArcs[i];

					if(IsArcValid(arc, trackRaces))
					{
						validOnPathArcs.Add(arc);
					}
				}

				int offPathArcsCount = offPathArcs.Count;
				for(int i = 0; i < offPathArcsCount; i++)
				{
					var arc = offPathArcs[i];

					if(IsArcValid(arc, trackRaces))
					{
						validOffPathArcs.Add(arc);
					}
				}
			}
		}

		private void GenerateMeshes(List<RoadArc> validOnPathArcs, List<RoadArc> validOffPathArcs)
		{
			if(validOffPathArcs.Count > 0)
			{
				// Ascending average height, so triangles of higher arcs come later in the index
				// buffer.
				validOffPathArcs.Sort(SortArcs);

				switch(_offPathStyle)
				{
					case RoadMeshStyle.RoadOnly:
						// RoadOnly builds one strip per arc between the outer roadside edges in a
						// single color.
						_offPathMesh = GenerateTrack(validOffPathArcs, _roadOffPathColor, _stepCountOffPath, MiniMapRenderer.MiniMapMode.ThreeDimension);
						break;
					case RoadMeshStyle.RoadWithSides:
						_offPathMesh = GenerateTrackWithRoadSides(validOffPathArcs, _roadOffPathColor, _roadSideOffPathColor,
						                                          _stepCountOffPath);
						break;
				}
			}

			if(validOnPathArcs.Count > 0)
			{
				validOnPathArcs.Sort(SortArcs);

				switch(_onPathStyle)
				{
					case RoadMeshStyle.RoadOnly:
						_onPathMesh = GenerateTrack(validOnPathArcs, _roadOnPathColor, _stepCountOnPath, MiniMapRenderer.MiniMapMode.ThreeDimension);
						break;
					case RoadMeshStyle.RoadWithSides:
						_onPathMesh = GenerateTrackWithRoadSides(validOnPathArcs, _roadOnPathColor, _roadSideOnPathColor,
						                                         _stepCountOnPath);
						break;
				}
			}
		}

		public override void UpdateComponent(CommandBuffer buffer)
		{
			if(_offPathMesh != null)
			{
				// The off-path mesh is drawn 0.1 units lower so on-path roads lie above it where
				// they overlap.
				buffer.DrawMesh(_offPathMesh, Matrix4x4.TRS(Vector3.up * -0.1f, Quaternion.identity, Vector3.one),
				                _offPathMaterial, 0);
			}

			if(_onPathMesh != null)
			{
				buffer.DrawMesh(_onPathMesh, Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one), _onPathMaterial,
				                0);
			}
		}

		public override void Release()
		{
			if(_offPathMesh != null)
			{
				// The meshes are created in code, so they are destroyed here and nulled so
				// UpdateComponent skips them.
				Destroy(_offPathMesh);
				_offPathMesh = null;
			}

			if(_onPathMesh != null)
			{
				Destroy(_onPathMesh);
				_onPathMesh = null;
			}
		}

		#region Static methods

		private static int SortArcs(RoadArc x, RoadArc y)
		{
			// Mean of the y of GetPosition(true) and GetPosition(false); for example, heights 2
			// and 6 give 4.
			float xY = (x.GetPosition(true).y + x.GetPosition(false).y) * 0.5f;
			float yY = (y.GetPosition(true).y + y.GetPosition(false).y) * 0.5f;

			return xY.CompareTo(yY);
		}

		private static List<RoadArc> GetCurrentlyAppliedRaceArcs(Track currentNetwork)
		{
			TrackRaces trackRaces = currentNetwork.GetComponent<TrackRaces>();

			// Null when there is no TrackRaces, no applied race data or no path, which makes the
			// caller treat every arc as on-path.
			if(trackRaces != null && trackRaces.CurrentlyAppliedRaceData != null && trackRaces.CurrentlyAppliedRaceData.Path != null)
			{
				return trackRaces.CurrentlyAppliedRaceData.Path.Arcs;
			}

			return null;
		}

		private bool IsArcValid(RoadArc arc, TrackRaces trackRaces)
		{
			if(arc == null) return false;

			// Arcs without a parent block are kept; an arc is dropped only when its block is
			// disabled and TrackRaces reports it as plugging.
			Block arcBlock = arc.GetParent();
			if(arcBlock != null)
			{
				if (trackRaces != null)
				{
					if (!arcBlock.Enabled)
					{
						if (trackRaces.IsPlugging(arcBlock))
						{
							return false;
						}
					}
				}
			}

			return true;
		}

		#endregion

		#region Old Generation

		private Vector3 TransformPosition(Vector3 inputPosition)
		{
			if(_mode != MiniMapRenderer.MiniMapMode.ThreeDimension)
			{
				// Outside three-dimension mode heights are scaled down, for example y 50 becomes
				// 0.5.
				inputPosition.y *= 0.01f;
			}

			return inputPosition;
		}

		public Mesh GenerateTrackWithRoadSides(List<RoadArc> arcs, Color roadColor, Color roadSideColor, int stepCount = 10)
		{
			Mesh trackMesh = new Mesh {name = "Minimap track mesh"};

			int arcCount = arcs.Count;
			// for all arcs generate 6 vertex per step (road side, road, road side)
			int totalVerticesCount = arcCount * stepCount * 6;
			Vector3[] vertices = new Vector3[totalVerticesCount];
			Color[] colors = new Color[totalVerticesCount];
			Vector2[] uvs = new Vector2[totalVerticesCount];
			// Sized at 6 indices per vertex, more than the quads use; unused trailing entries stay
			// 0 and form degenerate triangles on vertex 0.
			int[] indices = new int[totalVerticesCount * 6];

			int vertexOffset = 0;
			int indexOffset = 0;

			for(int i = 0; i < arcCount; i++)
			{
				var arc = arcs[i];

				GenerateBlockWithRoadSides(arc, stepCount, roadColor, roadSideColor, ref vertices, ref colors, ref uvs, ref indices, ref vertexOffset, ref indexOffset);
			}

			trackMesh.vertices = vertices;
			trackMesh.colors = colors;
			// UVs are copied into a list because this overload of SetUVs takes one.
			trackMesh.SetUVs(0, uvs.ToList());
			trackMesh.triangles = indices;
			trackMesh.RecalculateBounds();

			return trackMesh;
		}

		public Mesh GenerateTrack(List<RoadArc> arcs, Color roadColor, int stepCount = 6, MiniMapRenderer.MiniMapMode mode = MiniMapRenderer.MiniMapMode.ThreeDimension)
		{
			Mesh trackMesh = new Mesh {name = "Minimap track mesh"};

			int arcCount = arcs.Count;
			// for all arcs generate 2 vertex per step (left and right push)                                                                                       
			int totalVerticesCount = arcCount * stepCount * 2;
			Vector3[] vertices = new Vector3[totalVerticesCount];
			Color[] colors = new Color[totalVerticesCount];
			Vector2[] uvs = new Vector2[totalVerticesCount];
			int[] indices = new int[totalVerticesCount * 6];

			int vertexOffset = 0;
			int indexOffset = 0;

			for(int i = 0; i < arcCount; i++)
			{
				var arc = arcs[i];

				GenerateBlock(arc, stepCount, roadColor, ref vertices, ref colors, ref uvs, ref indices, ref vertexOffset, ref indexOffset, MiniMapRenderer.MiniMapMode.ThreeDimension);
			}

			trackMesh.vertices = vertices;
			trackMesh.colors = colors;
			trackMesh.SetUVs(0, uvs.ToList());
			trackMesh.triangles = indices;
			trackMesh.RecalculateBounds();

			return trackMesh;
		}

		private void GenerateBlock(RoadArc currentArc, int stepsCount, Color roadColor, ref Vector3[] vertices, ref Color[] colors, ref Vector2[] uvs, ref int[] indices, ref int vertexOffset, ref int indexOffset, MiniMapRenderer.MiniMapMode mode = MiniMapRenderer.MiniMapMode.ThreeDimension)
		{
			// 1 / stepCount-1
			float stepDecal = 1f / Mathf.Max(stepsCount - 1f, 1f);
			int verticesOffset = vertexOffset;

			// Iteration to create vertices, and update offset indexes
			for(float i = 0; i < 1.0f + stepDecal * 0.5f; i += stepDecal)
			{
				// Example stepsCount 6: stepDecal 0.2, samples at 0, 0.2, ..., 1, six in all; the
				// half-step margin in the loop bound keeps the last sample despite float drift,
				// and Min clamps it to exactly 1.
				float t = Mathf.Min(1.0f, i);

				// Left and right roadside edges, so this strip spans road and roadside together; u
				// runs 0 to 1 across it and v follows t.
				vertices[vertexOffset] = TransformPosition(currentArc.GetRoadSideLeftPosition(t));
				vertices[vertexOffset + 1] = TransformPosition(currentArc.GetRoadSideRightPosition(t));

				colors[vertexOffset] = roadColor;
				colors[vertexOffset + 1] = roadColor;

				uvs[vertexOffset] = new Vector2(0.0f, t);
				uvs[vertexOffset + 1] = new Vector2(1.0f, t);

				vertexOffset += 2;
			}

			int indicesOffset = indexOffset;
			// One quad between each pair of consecutive samples: 6 samples give 12 vertices, 5
			// quads and 30 indices.
			int indicesCount = ((vertexOffset - verticesOffset) / 2 - 1) * 6; ;

			for(int i = 0; i < indicesCount; i += 6)
			{
				// Triangles (left k, left k+1, right k+1) and (right k+1, right k, left k), with
				// left edges at even and right edges at odd offsets.
				indices[indicesOffset + i] = verticesOffset + 0;
				indices[indicesOffset + i + 1] = verticesOffset + 2;
				indices[indicesOffset + i + 2] = verticesOffset + 3;
				indices[indicesOffset + i + 3] = verticesOffset + 3;
				indices[indicesOffset + i + 4] = verticesOffset + 1;
				indices[indicesOffset + i + 5] = verticesOffset + 0;

				verticesOffset += 2;
			}

			indexOffset += indicesCount;
		}

		private void GenerateBlockWithRoadSides(RoadArc currentArc, int stepsCount, Color roadColor, Color roadSideColor, ref Vector3[] vertices, ref Color[] colors, ref Vector2[] uvs, ref int[] indices, ref int vertexOffset, ref int indexOffset)
		{
			// 1 / stepCount-1
			float stepDecal = 1f / Mathf.Max(stepsCount - 1f, 1f);
			int verticesOffset = vertexOffset;

			// Iteration to create vertices, and update offset indexes
			for(float i = 0; i < 1.0f + stepDecal * 0.5f; i += stepDecal)
			{
				float t = Mathf.Min(1.0f, i);

				// Three strips per sample: left roadside, road, right roadside. Shared edges are
				// emitted twice so each strip keeps its own color instead of blending into its
				// neighbor.
				vertices[vertexOffset] = TransformPosition(currentArc.GetRoadSideLeftPosition(t));
				vertices[vertexOffset + 1] = TransformPosition(currentArc.GetLeftPosition(t));
				colors[vertexOffset] = roadSideColor;
				colors[vertexOffset + 1] = roadSideColor;
				uvs[vertexOffset] = new Vector2(0.0f, t);
				uvs[vertexOffset + 1] = new Vector2(0.33f, t);

				vertices[vertexOffset + 2] = TransformPosition(currentArc.GetLeftPosition(t));
				vertices[vertexOffset + 3] = TransformPosition(currentArc.GetRightPosition(t));
				colors[vertexOffset + 2] = roadColor;
				colors[vertexOffset + 3] = roadColor;
				// u marks 0, 0.33, 0.66 and 1 across the three strips, with v following t along
				// the arc.
				uvs[vertexOffset + 2] = new Vector2(0.33f, t);
				uvs[vertexOffset + 3] = new Vector2(0.66f, t);

				vertices[vertexOffset + 4] = TransformPosition(currentArc.GetRightPosition(t));
				vertices[vertexOffset + 5] = TransformPosition(currentArc.GetRoadSideRightPosition(t));
				colors[vertexOffset + 4] = roadSideColor;
				colors[vertexOffset + 5] = roadSideColor;
				uvs[vertexOffset + 4] = new Vector2(0.66f, t);
				uvs[vertexOffset + 5] = new Vector2(1f, t);

				vertexOffset += 6;
			}

			int indicesOffset = indexOffset;
			// Six vertices per sample make 18 indices, three quads, per gap: 10 samples give (30 -
			// 3) * 6 = 162 indices over 9 iterations.
			int indicesCount = ((vertexOffset - verticesOffset) / 2 - 3) * 6;

			for(int i = 0; i < indicesCount; i += 18)
			{
				// Each strip joins its two vertices at this sample with the matching pair six
				// vertices on, at the next sample.
				indices[indicesOffset + i] = verticesOffset + 0;
				indices[indicesOffset + i + 1] = verticesOffset + 6;
				indices[indicesOffset + i + 2] = verticesOffset + 7;
				indices[indicesOffset + i + 3] = verticesOffset + 7;
				indices[indicesOffset + i + 4] = verticesOffset + 1;
				indices[indicesOffset + i + 5] = verticesOffset + 0;

				indices[indicesOffset + i + 6] = verticesOffset + 2;
				indices[indicesOffset + i + 7] = verticesOffset + 8;
				indices[indicesOffset + i + 8] = verticesOffset + 9;
				indices[indicesOffset + i + 9] = verticesOffset + 9;
				indices[indicesOffset + i + 10] = verticesOffset + 3;
				indices[indicesOffset + i + 11] = verticesOffset + 2;

				indices[indicesOffset + i + 12] = verticesOffset + 4;
				indices[indicesOffset + i + 13] = verticesOffset + 10;
				indices[indicesOffset + i + 14] = verticesOffset + 11;
				indices[indicesOffset + i + 15] = verticesOffset + 11;
				indices[indicesOffset + i + 16] = verticesOffset + 5;
				indices[indicesOffset + i + 17] = verticesOffset + 4;

				verticesOffset += 6;
			}

			indexOffset += indicesCount;
		}

		#endregion
	}
}
