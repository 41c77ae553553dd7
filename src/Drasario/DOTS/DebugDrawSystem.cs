/*
 * Holds native lists of debug matrices, positions and line segments that jobs fill through the
 * parallel-writer properties, only while DEBUG_DRAW_DOTS or UNITY_EDITOR is defined. The system
 * allocates the lists with persistent memory on create and disposes them on destroy.
 * AddInputDependency gathers the handles of the writing jobs, and AddElementToParrallelWriter
 * drops values when a list has too little room.
 */
using System;
using System.Diagnostics;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.DOTS
{
    [UpdateInGroup(typeof(PresentationSystemGroup))]
    public partial struct DebugDrawSystem : ISystem
    {
        #region Constants
        private const string DEBUG_GEOMETRY_GROUP_NAME = "DebugDrawSystem";
        private const string DEBUG_GEOMETRY_PERSISTENT_GROUP_NAME = "DebugDrawPersistentSystem";

        private const int NB_MATRIX = 2000;
        private const int NB_POSITION = 500;
        private const int NB_SEGMENT = 500;
        private const int NB_TEXT = 500;
        #endregion // Constants

        #region Structs
        /// <summary>
        /// A line between two points with a color; the two-point constructor uses white.
        /// </summary>
        public struct Segment
        {
            #region Methods
            public Segment(float3 position1, float3 position2)
            {
                Position1 = position1;
                Position2 = position2;
                Color = Color.white;
            }

            public Segment(float3 position1, float3 position2, Color color)
            {
                Position1 = position1;
                Position2 = position2;
                Color = color;
            }
            #endregion // Methods
            
            #region Fields
            public float3 Position1;
            public float3 Position2;
            public Color Color;
            #endregion // Fields
        }
        #endregion // Structs

        #region Fields
        private NativeList<float4x4> _matrixs;
        private NativeList<float3> _positions;
        private NativeList<Segment> _segments;
        private NativeList<Segment> _segmentsPersistent;
        /// <summary>
        /// Combined handle of every job passed to AddInputDependency, accumulating across calls.
        /// </summary>
        private JobHandle _inputDependency;
        #endregion // Fields

        #region Properties
        /// <summary>
        /// Each access builds a new writer over the current list. Writers add without resizing, so
        /// the list must already have room before jobs write.
        /// </summary>
        public NativeList<float4x4>.ParallelWriter MatrixsParallelWriter => _matrixs.AsParallelWriter();
        public NativeList<float3>.ParallelWriter PositionsParallelWriter => _positions.AsParallelWriter();
        public NativeList<Segment>.ParallelWriter SegmentsParallelWriter => _segments.AsParallelWriter();
        public NativeList<Segment>.ParallelWriter SegmentsPersistentParallelWriter => _segmentsPersistent.AsParallelWriter();
        #endregion

        #region Methods
        #region ISystem Implementation
        public void OnCreate(ref SystemState state)
        {
            _matrixs = new NativeList<float4x4>(Allocator.Persistent);
            _positions = new NativeList<float3>(Allocator.Persistent);
            _segments = new NativeList<Segment>(Allocator.Persistent);
            _segmentsPersistent = new NativeList<Segment>(Allocator.Persistent);

            // Three lists are asked for zero capacity, and AddElementToParrallelWriter discards
            // values while a list's capacity is 8 or below. The persistent segment list keeps its
            // default capacity.
            _positions.Capacity = 0;
            _segments.Capacity = 0;
            _matrixs.Capacity = 0;
        }

        public void OnStartRunning() { }

        public void OnStopRunning() { }

        public void OnDestroy(ref SystemState state)
        {
            // The IsCreated checks let destroy skip lists that were never allocated.
            if (_matrixs.IsCreated)
            {
                _matrixs.Dispose();
            }

            if (_positions.IsCreated)
            {
                _positions.Dispose();
            }

            if (_segments.IsCreated)
            {
                _segments.Dispose();
            }

            if (_segmentsPersistent.IsCreated)
            {
                _segmentsPersistent.Dispose();
            }
        }

        /// <summary>
        /// Calls to this method are removed at compile time in builds that define neither symbol.
        /// </summary>
        [Conditional("DEBUG_DRAW_DOTS")]
        [Conditional("UNITY_EDITOR")]
        public void AddInputDependency(JobHandle inputDep)
        {
            _inputDependency = JobHandle.CombineDependencies(_inputDependency, inputDep);
        }

        public void OnUpdate(ref SystemState state)
        {
        }
        #endregion // ISystem Implementation

        [Conditional("DEBUG_DRAW_DOTS"), Conditional("UNITY_EDITOR")]
        public static unsafe void AddElementToParrallelWriter<t_data>(NativeList<t_data>.ParallelWriter parallelWriter, t_data value) where t_data: unmanaged
        {
            // Writes only when the writer points at list data and capacity exceeds 8, because
            // AddNoResize cannot grow the list; otherwise the value is silently dropped.
            if ((IntPtr)parallelWriter.ListData != IntPtr.Zero && parallelWriter.ListData->Capacity > 8)
            {
                parallelWriter.AddNoResize(value);
            }
        }
        #endregion // Methods
    }
}
