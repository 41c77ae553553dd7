/*
 * Stretches one mesh across the road. PlaceMesh scales x by road width over the mesh's own width
 * and tiles the texture to match. On side-as-road tracks it also moves the mesh to the road
 * center. The mesh filter and renderer are read in Start, so PlaceMesh does nothing before then.
 */
using UnityEngine;

using Drasario.TrackCommon;

namespace Drasario.Racing.Markers
{
	public class RaceMarkerMeshStretched : IRaceMarkerMesh
	{
		private MeshFilter MeshFilter
		{
			get
			{
				return _meshFilter;
			}
		}

		public Renderer GraphicsRenderer
		{
			get
			{
				return _graphicsRenderer;
			}
		}

		public override void PlaceMesh(float splineTime)
		{
			transform.localPosition = Vector3.zero;
			transform.localRotation = Quaternion.identity;

			if (MeshFilter != null)
			{
				RoadInfo roadInfo = RoadInfoHelper.GetCurrentTrackRoadInfo();

				float defaultWidth = MeshFilter.sharedMesh.bounds.size.x;
				float width = 1f;
				Vector3 position = Vector3.zero;
				if (ComputeRoadWidthAndCenter(_roadComponent.RoadGraph, splineTime, roadInfo.RoadSidesAsRoad, ref width, ref position) && width > 0f)
				{
					// A 4-unit-wide mesh on a 10-unit road gives ratio 2.5 for both the x scale
					// and the texture tiling.
					float ratio = width / defaultWidth;
					transform.localScale = new Vector3(ratio, 1, 1);
					// This writes to this renderer's own material instance only.
					if (_stretchedMaterial == null)
					{
						_stretchedMaterial = GraphicsRenderer.material;
					}
					_stretchedMaterial.mainTextureScale = new Vector2(ratio, 1);
					if (roadInfo.RoadSidesAsRoad)
					{
						transform.position = position;
					}
				}
			}
		}

		protected override void Start()
		{
			base.Start();
			_meshFilter = gameObject.GetComponent<MeshFilter>();
			_graphicsRenderer = gameObject.GetComponent<Renderer>();
		}

		protected override void OnDestroy()
		{
			_meshFilter = null;
			_graphicsRenderer = null;
			if (_stretchedMaterial != null)
			{
				// The material instance obtained through GraphicsRenderer.material is destroyed
				// together with this component.
				Destroy(_stretchedMaterial);
				_stretchedMaterial = null;
			}
			base.OnDestroy();
		}

		private MeshFilter _meshFilter;

		private Renderer _graphicsRenderer;

		private Material _stretchedMaterial;
	}
}
