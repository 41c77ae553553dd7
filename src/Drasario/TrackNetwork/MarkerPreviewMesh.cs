/*
 * Holds the start, checkpoint and end markers of a track, plus one extra marker for the direction
 * arrow, and builds a quad mesh for each set. The constructor creates the markers from normalized
 * times. TryIntegrateMarker then places them on road edge vertices, and it has to run before
 * CreateMarkerMesh or CreateDirectionMarkerMesh, because both meshes read the corners computed
 * there. The arrow is placed a fixed distance past the first marker, converted to time with a
 * found Start marker's time-per-distance ratio. Clear destroys the meshes held in the fields.
 */
using System;
using Drasario.Common;
using Drasario.TrackCommon;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    public class MarkerPreviewMesh
    {
        /// <summary>
        /// Turned into a time offset in ComputeDirectionMarkerTimeOffset.
        /// </summary>
        private static readonly float DirectionOffsetInMeters = 50f; // Distance in meters between start line and direction marker

        #region Privates params
        private Marker[] _markers;
        private Marker _startDirectionMarker;

        private Mesh _mesh;
        private Mesh _directionMesh;

        /// <summary>
        /// Gives the sign of the arrow's time offset and the reverse flag used when placing it.
        /// </summary>
        private bool _isDirectionReversed;
        #endregion Privates params

        #region Getters
        public Marker[] Markers
        {
            get { return _markers; }
        }
        public Mesh Mesh
        {
            get { return _mesh; }
        }
        public Mesh DirectionMesh
        {
            get { return _directionMesh; }
        }

        #endregion Getters

        #region Generation

        #region Public methods

        /// <summary>
        /// An empty time array leaves both marker fields null, and the integration, mesh and clear
        /// methods then skip their marker work.
        /// </summary>
        public MarkerPreviewMesh(float[] markersTime, bool isClosed, bool isReversed, float sizeInMeters, float directionSizeInMeters)
        {
            CreateMarkerPreviews(markersTime, isClosed, isReversed, sizeInMeters, directionSizeInMeters);
        }

        // Called when generating the mesh for a track asset
        public void TryIntegrateMarker(Vector3[] vertices, float[] globalTimes)
        {
            if (_markers != null)
            {
                for (int i = 0; i < _markers.Length; i++)
                {
                    _markers[i].TryIntegrateMarker(vertices, globalTimes);
                }
            }
            if (_startDirectionMarker != null)
            {
                // Computed after the markers above have been integrated, since the offset relies
                // on a found Start marker.
                float offset = (_isDirectionReversed ? -1 : 1) * ComputeDirectionMarkerTimeOffset();
                // The arrow sits at the first marker's time shifted by the offset; % 1 wraps a
                // forward shift past 1 back to the start, and adding 1 wraps a negative shift to the end.
                _startDirectionMarker.Time = ((_markers[0].Time + offset) % 1 + 1) % 1;
                // Reversed placement also swaps the arrow's A and B corners, so the arrow quad
                // points the other way along the road.
                _startDirectionMarker.TryIntegrateMarker(vertices, globalTimes, _isDirectionReversed);
            }
        }

        public Mesh CreateMarkerMesh(float widthScale = 1f)
        {
            _mesh = new Mesh();
            // The ref overload fills the mesh it is given, here _mesh.
            CreateMarkerMesh(ref _mesh, widthScale);
            return _mesh;
        }

        public void CreateMarkerMesh(ref Mesh mesh, float widthScale = 1f)
        {

            if (_markers != null)
            {
                // Four corners, four uvs and six indices per marker: marker i uses vertices 4i to
                // 4i+3 and indices 6i to 6i+5.
                Vector3[] vertices = new Vector3[_markers.Length * 4];
                Vector2[] uvs = new Vector2[_markers.Length * 4];
                int[] indices = new int[_markers.Length * 6];
                int indicesOffset = 0;
                int arrayOffset = 0;

                for (int i = 0; i < _markers.Length; i++)
                {
                    vertices[indicesOffset] = _markers[i].LeftPositionA;
                    vertices[indicesOffset + 1] = _markers[i].RightPositionA;
                    vertices[indicesOffset + 2] = _markers[i].LeftPositionB;
                    vertices[indicesOffset + 3] = _markers[i].RightPositionB;

                    uvs[indicesOffset] = new Vector2(0, 0);
                    uvs[indicesOffset + 1] = new Vector2(1, 0);
                    uvs[indicesOffset + 2] = new Vector2(0, 1);
                    uvs[indicesOffset + 3] = new Vector2(1, 1);

                    // Two triangles per quad, 0-2-3 and 3-1-0 of the block, that is LeftA, LeftB,
                    // RightB and RightB, RightA, LeftA.
                    indices[arrayOffset] = indicesOffset;
                    indices[arrayOffset + 1] = indicesOffset + 2;
                    indices[arrayOffset + 2] = indicesOffset + 3;
                    indices[arrayOffset + 3] = indicesOffset + 3;
                    indices[arrayOffset + 4] = indicesOffset + 1;
                    indices[arrayOffset + 5] = indicesOffset;

                    indicesOffset += 4;
                    arrayOffset += 6;
                }

                // ScaleWidth treats consecutive vertices as left/right pairs, which matches the
                // LeftA, RightA, LeftB, RightB order written above.
                if (widthScale != 1)
                {
                    TrackPreviewMeshGenerator.ScaleWidth(widthScale, ref vertices);
                }
                // Vertices are assigned before triangles so that the indices refer to vertices
                // that already exist.
                mesh.vertices = vertices;
                mesh.uv = uvs;
                mesh.triangles = indices;

                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
            }
        }

        public Mesh CreateDirectionMarkerMesh(float widthScale = 1f)
        {
            _directionMesh = new Mesh();
            CreateDirectionMarkerMesh(ref _directionMesh, widthScale);
            return _directionMesh;
        }

        /// <summary>
        /// Same quad layout as one marker; writes to the mesh argument.
        /// </summary>
        public void CreateDirectionMarkerMesh(ref Mesh mesh, float widthScale = 1f)
        {

            if (_startDirectionMarker != null)
            {
                Vector3[] vertices = new Vector3[4];
                Vector2[] uvs = new Vector2[4];
                int[] indices = new int[6];

                vertices[0] = _startDirectionMarker.LeftPositionA;
                vertices[1] = _startDirectionMarker.RightPositionA;
                vertices[2] = _startDirectionMarker.LeftPositionB;
                vertices[3] = _startDirectionMarker.RightPositionB;

                uvs[0] = new Vector2(0, 0);
                uvs[1] = new Vector2(1, 0);
                uvs[2] = new Vector2(0, 1);
                uvs[3] = new Vector2(1, 1);

                indices[0] = 0;
                indices[1] = 2;
                indices[2] = 3;
                indices[3] = 3;
                indices[4] = 1;
                indices[5] = 0;

                if (widthScale != 1)
                {
                    TrackPreviewMeshGenerator.ScaleWidth(widthScale, ref vertices);
                }
                mesh.vertices = vertices;
                mesh.uv = uvs;
                mesh.triangles = indices;

                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
            }
        }
        #endregion Public methods
        #region Private methods
        /// <summary>
        /// Also returns true when there are no markers.
        /// </summary>
        private bool AllMarkersFound()
        {
            if (_markers != null)
            {
                for (int i = 0; i < _markers.Length; i++)
                {
                    if (!_markers[i].IsFound())
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private void CreateMarkerPreviews(float[] markersTime, bool isClosed, bool isReversed, float sizeInMeters, float directionSizeInMeters)
        {
            if (markersTime.Length > 0)
            {
                _markers = new Marker[markersTime.Length];
                for (int i = 0; i < markersTime.Length; i++)
                {
                    Marker.MarkerState state = Marker.MarkerState.Start;
                    // With times {0, 0.3, 0.6}, an open track gives Start, CheckPoint, End and a
                    // closed one gives Start, CheckPoint, CheckPoint; a single time on an open
                    // track becomes End.
                    if (i == markersTime.Length - 1 && !isClosed)
                    {
                        state = Marker.MarkerState.End;
                    }
                    else if (i > 0)
                    {
                        state = Marker.MarkerState.CheckPoint;
                    }

                    _markers[i] = new Marker();
                    _markers[i].Setup(markersTime[i], sizeInMeters, state);
                }

                _startDirectionMarker = new Marker();
                // Starts at the first marker's time; TryIntegrateMarker later moves it by the
                // direction offset.
                _startDirectionMarker.Setup(_markers[0].Time, directionSizeInMeters, Marker.MarkerState.Start);
                _isDirectionReversed = isReversed;
            }
        }

        /// <summary>
        /// With a found Start marker at 0.0005 per unit, the result is 0.0005 * 50 = 0.025; if none
        /// is found, 50 is returned unconverted.
        /// </summary>
        private float ComputeDirectionMarkerTimeOffset()
        {
            for (int i = 0; i < _markers.Length; i++)
            {
                if (_markers[i].State == Marker.MarkerState.Start && _markers[i].IsFound())
                {
                    return _markers[i].MetersToTime * DirectionOffsetInMeters;
                }
            }
            return DirectionOffsetInMeters;
        }

        /// <summary>
        /// Releases the meshes stored in _mesh and _directionMesh; meshes filled only through the
        /// ref overloads are left to their owner.
        /// </summary>
        public void Clear()
        {
            if (_markers != null)
            {
                for (int i = 0; i < _markers.Length; i++)
                {
                    _markers[i].Clear();
                }
            }
            if (_mesh != null)
            {
                UnityEngine.Object.DestroyImmediate(_mesh);
                _mesh = null;
            }
            if (_directionMesh != null)
            {
                UnityEngine.Object.DestroyImmediate(_directionMesh);
                _directionMesh = null;
            }
        }
        #endregion Private methods
        #endregion Generation
    }
}
