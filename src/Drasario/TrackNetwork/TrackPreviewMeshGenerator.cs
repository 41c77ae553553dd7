/*
 * Builds a low-detail road preview mesh for a track, either by sampling every arc of the road
 * graph or by reading a precomputed thumbnail file. It can also show only the arcs near a moving
 * position. Both paths fill a vertex array of left/right edge pairs, a parallel array with one
 * global time per pair, and one ArcPreviewMesh per arc that writes its triangles into a shared
 * index array. Update finds the nearest spline location and, when its arc changes, rebuilds the
 * index array through a DistanceRecorder whose VisitArc events let each reached arc add its
 * triangles. Markers, when present, are placed on the same vertices.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using System.IO;
using Drasario.RoadGraph;
using Drasario.TrackCommon;
using Drasario.Serialization;
using System.Diagnostics;
using UnityEngine;

using Debug = UnityEngine.Debug;
using SafeBinaryReader = Drasario.Serialization.SafeBinaryReader;

namespace Drasario.TrackNetwork
{
    using Mesh = UnityEngine.Mesh;
    using RoadGraph = Drasario.RoadGraph.RoadGraph;
    public class TrackPreviewMeshGenerator : ITrackPreviewMeshGenerator
    {
        /// <summary>
        /// The thumbnail file is the track name plus ".tth", read from this streaming-assets
        /// directory.
        /// </summary>
        static readonly string TracksThumbailDirectory = "TracksThumbnail";
        static readonly string TracksThumbailExtension = ".tth";

        #region Private params
        private int _blockVisibility = 10;
        private Track _track;
        private ArcPreviewMesh[] _arcs;

        private MarkerPreviewMesh _markers;

        private int[] _indices;
        /// <summary>
        /// One normalized time per left/right vertex pair; the markers are placed against it.
        /// </summary>
        private float[] _globalStepTime;

        private Mesh _mesh;

        // Used for nearest position in runtime
        private SplineLocation _nearestLocation;
        /// <summary>
        /// Write position in _indices, shared between Update and VisitArc and reset to 0 before
        /// each rebuild.
        /// </summary>
        private int _indexArrayOffset;

        DistanceRecorder<RoadNode, RoadArc> _distanceRecorder;

        Action<bool> _callback;

        /// <summary>
        /// Width scale passed to TryDeserializeAsync and applied to the road and marker meshes in
        /// OnFileOpened.
        /// </summary>
        float _scale = 1;
        #endregion Private params

        #region Getters
        public int BlockVisibility
        {
            get { return _blockVisibility; }
            set { _blockVisibility = value; }
        }

        public Mesh Mesh
        {
            get { return _mesh; }
        }

        public MarkerPreviewMesh Markers 
        {
            get { return _markers; }
        }
        #endregion Getters

        #region Constructor
        public TrackPreviewMeshGenerator(Track track, int blockVisibility)
        {
            _track = track;
            _blockVisibility = blockVisibility;
            _distanceRecorder = new DistanceRecorder<RoadNode, RoadArc>(_track.RoadGraph);
            // Arcs farther than blockVisibility * 64 are not visited; a blockVisibility of 10
            // gives 640.
            _distanceRecorder.MaxDistance = blockVisibility * 64;
            _distanceRecorder.Visitor.VisitArc += VisitArc;
        }

        public TrackPreviewMeshGenerator(Track track, int blockVisibility, float[] markersTime, bool isClosed, bool isReversed, float markerSizeInMeters, float directionSizeInMeters)
        {
            _track = track;
            _blockVisibility = blockVisibility;
            _distanceRecorder = new DistanceRecorder<RoadNode, RoadArc>(_track.RoadGraph);
            _distanceRecorder.MaxDistance = blockVisibility * 64;
            _distanceRecorder.Visitor.VisitArc += VisitArc;
            _markers = new MarkerPreviewMesh(markersTime, isClosed, isReversed, markerSizeInMeters, directionSizeInMeters);
        }

        /// <summary>
        /// Leaves _track and the recorder unset; the deserialization path through OnFileOpened
        /// reads neither of them.
        /// </summary>
        public TrackPreviewMeshGenerator(float[] markersTime, bool isClosed, bool isReversed, float markerSizeInMeters, float directionSizeInMeters)
        {
            _markers = new MarkerPreviewMesh(markersTime, isClosed, isReversed, markerSizeInMeters, directionSizeInMeters);
        }
        #endregion Constructor

        #region Generation
        #region Public methods
        public Mesh GenerateMesh(int stepsByArc, bool includeRoadSide, float fixedRoadWidth = -1)
        {
            Mesh mesh = new Mesh();
            GenerateMesh(ref mesh, stepsByArc, includeRoadSide, fixedRoadWidth);
            return mesh;
        }
        public void GenerateMesh(ref Mesh mesh, int baseStepsByArcs, bool includeRoadSide, float fixedRoadWidth)
        {

            // _mesh refers to the caller's mesh, so Update later changes that same object.
            _mesh = mesh;
            int totalStepsCount;
            int[] stepsByArcs = GetStepsByArcs(_track, baseStepsByArcs, out totalStepsCount);
            int vertexCout = 2 * totalStepsCount;
            Vector3[] vertices = new Vector3[vertexCout];
            Vector2[] uvs = new Vector2[vertexCout];
            // Each step gives two vertices, and consecutive steps form a quad of six indices: 10
            // steps give 20 vertices and (10 - 1) * 6 = 54 indices.
            _indices = new int[(vertices.Length / 2 - 1) * 6];
            _globalStepTime = new float[vertexCout / 2];

            RoadGraph graph = _track.RoadGraph;
            // Clears the old arcs before they are replaced.
            ClearArcs();
            _arcs = new ArcPreviewMesh[graph.Arcs.Count];

            int currentIndicesCount = 0;
            int currentUVCount = 0;
            int arrayOffset = 0;

            for (int i = 0; i < graph.Arcs.Count; i++)
            {
                _arcs[i] = new ArcPreviewMesh();
                // Each arc writes its vertices, uvs, times and indices at the running counters
                // passed by ref, so arc i gets exactly stepsByArcs[i] steps, in graph order.
                _arcs[i].Generate(graph.Arcs[i], stepsByArcs[i], includeRoadSide, fixedRoadWidth, ref vertices, ref uvs, ref currentUVCount, ref _indices, ref currentIndicesCount, ref _globalStepTime, ref arrayOffset);
            }
            CreateMesh(ref _mesh, vertices, uvs, _indices);
        }

        #region Runtime methods
        // Updates the shown triangles when the nearest arc changes
        public void Update(Vector3 position)
        {
            // Runs only after a mesh has been generated or loaded and while visibility is
            // positive.
            if (_mesh != null && _arcs != null && _arcs.Length > 0 && _track.Blocks != null && _blockVisibility > 0)
            {
                // -1 forces a rebuild on the first call, when no location has been found yet.
                int previousArcIndex = _nearestLocation.Initialized ? _nearestLocation.ArcIndex : -1;
                // The previous location seeds the search.
                _nearestLocation = NearestSpline.GetNearest(_track.RoadGraph, position, _nearestLocation);
                if (previousArcIndex != _nearestLocation.ArcIndex)
                {
                    Utils.MemSet<int>(_indices, 0, _indices.Length, 4);
                    _indexArrayOffset = 0;
                    _distanceRecorder.Start(_nearestLocation, StartingArcForcedDirection.None);
                    _distanceRecorder.Clear();
                    // Reassigned because the mesh keeps its own copy of the triangle array.
                    _mesh.triangles = _indices;
                }
            }
        }

        // Event raised when the DistanceRecorder class finds queued spline
        void VisitArc(RoadArc arc, bool Reverse, VisitParameters parameters)
        {
            // arc.Index indexes _arcs, so _arcs has to follow the graph's arc order.
            _arcs[arc.Index].Update(ref _indices, ref _indexArrayOffset);
        }

        public void Clear()
        {
            ClearArcs();
            if (_markers != null)
            {
                _markers.Clear();
                
            }

        }
        #endregion Runtime methods
        #endregion Public methods

        #region Deserialization
        /// <summary>
        /// A null callback makes this a no-op; otherwise arcs and marker meshes are cleared before
        /// loading starts.
        /// </summary>
        public void TryDeserializeAsync(string name, float scale, Action<bool> callback)
        {
            if (callback != null)
            {
                Clear();

                _callback = callback;
                _scale = scale;
                TrackPlugin.Proxy.TryDeserializeStreamingAssets(TracksThumbailDirectory, name + TracksThumbailExtension, OnFileOpened);
            }
        }

        private void OnFileOpened(byte[] content, bool isSuccess)
        {
            if (isSuccess)
            {

                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();

                using (var br = new SafeBinaryReader(new MemoryStream(content)))
                {
                    // File layout: an Int16 vertex count, then for each pair a time and the left
                    // and right xyz values, then an Int16 index count, an Int16 arc count and each
                    // arc's own data.
                    int verticeArrayLength = br.ReadInt16();
                    Vector3[] vertices = new Vector3[verticeArrayLength];
                    _globalStepTime = new float[verticeArrayLength / 2];
                    for (int i = 0; i < vertices.Length; i += 2)
                    {
                        _globalStepTime[i / 2] = br.ReadSingle();

                        vertices[i].x = br.ReadSingle();
                        vertices[i].y = br.ReadSingle();
                        vertices[i].z = br.ReadSingle();
                        vertices[i + 1].x = br.ReadSingle();
                        vertices[i + 1].y = br.ReadSingle();
                        vertices[i + 1].z = br.ReadSingle();
                    }

                    if (_markers != null)
                    {
                        // Markers are placed on the unscaled vertices; their meshes get the same
                        // scale below.
                        _markers.TryIntegrateMarker(vertices, _globalStepTime);
                    }

                    // Only the size is stored; the arcs fill in the contents.
                    int indicesArrayLenght = br.ReadInt16();
                    _indices = new int[indicesArrayLenght];


                    int arrayLence = br.ReadInt16();
                    _arcs = new ArcPreviewMesh[arrayLence];
                    for (int i = 0; i < _arcs.Length; i++)
                    {
                        _arcs[i] = new ArcPreviewMesh();
                        _arcs[i].Deserialize(br);
                    }

                    // Starts from 0 with a local offset, so every loaded arc adds its triangles
                    // and _indexArrayOffset is left unchanged.
                    int indexArrayOffset = 0;
                    for (int i = 0; i < _arcs.Length; i++)
                    {
                        _arcs[i].Update(ref _indices, ref indexArrayOffset);
                    }


                    // One uv per vertex, as the mesh requires.
                    Vector2[] uvs = new Vector2[vertices.Length];

                    if (_scale != 1)
                    {
                        ScaleWidth(_scale, ref vertices);
                    }

                    _mesh = new Mesh();
                    CreateMesh(ref _mesh, vertices, uvs, _indices);

                    if (_markers != null)
                    {
                        _markers.CreateMarkerMesh(_scale);
                        _markers.CreateDirectionMarkerMesh(_scale);
                    }

                    stopwatch.Stop();
                }
            }
            // Called on failure too, with false.
            _callback.Invoke(isSuccess);
        }

        /// <summary>
        /// Pushes each left/right pair apart by scale units per side: left (2,0,0) and right
        /// (-2,0,0) with a scale of 1 become (3,0,0) and (-3,0,0).
        /// </summary>
        public static void ScaleWidth(float scale, ref Vector3[] vertex)
        {
            if (vertex.Length % 2 == 0)
            {
                for (int i = 0; i < vertex.Length; i += 2)
                {
                    Vector3 left = vertex[i];
                    Vector3 right = vertex[i+1];
                    Vector3 forward = (left - right).normalized;

                    vertex[i] = left + forward * scale;
                    vertex[i + 1] = right - forward * scale;
                }
            }
            else
            {
                // An odd length is logged and the array is left unchanged.
                UnityEngine.Debug.LogError("[TrackPreviewMeshGenerator] Vertex arrays has the wrong dimension : " + vertex.Length);
            }
        }


        #region Debug
        /// <summary>
        /// Concatenates the per-arc text; it expects _arcs to be set.
        /// </summary>
        public override string ToString()
        {
            string output = "";
            for (int i = 0; i < _arcs.Length; i++)
            {
                output += _arcs[i].ToString();
            }
            return output;
        }
        #endregion Debug

        #endregion Deserialization

        #endregion Generation

        #region Gets
        private void CreateMesh(ref Mesh mesh, Vector3[] vertices, Vector2[] uvs, int[] indices)
        {
            if (mesh != null)
            {
                // Tells Unity the mesh will change often, since Update rewrites its triangles; a
                // null mesh is skipped.
                mesh.MarkDynamic();
                mesh.vertices = vertices;
                mesh.uv = uvs;
                mesh.triangles = indices;

                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
            }
        }

        /// <summary>
        /// An arc gets at least stepsByArc steps and more when it is long: with 4 steps, an arc 200
        /// long gives (int)(4 * 200 / 64) = 12 and one 30 long gives max(4, 1) = 4.
        /// </summary>
        private int[] GetStepsByArcs(Track track, int stepsByArc, out int totalStepsCount)
        {
            totalStepsCount = 0;
            List<int> stepsByArcs = new List<int>();
            RoadGraph graph = track.RoadGraph;
            for (int i = 0; i < graph.Arcs.Count; i++)
            {
                // Approximates the Bezier length from 100 samples.
                float length = graph.Arcs[i].GetBezier().ComputeLength(100);
                int steps = Mathf.Max(stepsByArc, (int)(stepsByArc * length / 64));
                stepsByArcs.Add(steps);
                totalStepsCount += steps;
            }
            return stepsByArcs.ToArray();
        }

        /// <summary>
        /// Clears each created arc and drops the array, so that a null _arcs makes Update skip its
        /// work.
        /// </summary>
        private void ClearArcs()
        {
            if (_arcs != null)
            {
                for (int i = 0; i < _arcs.Length; i++)
                {
                    if (_arcs[i] != null)
                    {
                        _arcs[i].Clear();
                    }
                }
                _arcs = null;
            }
        }
        #endregion Getters
    }
}
