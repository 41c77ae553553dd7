/*
 * Owns the persistent native buffers that one racing line mesh shares between its track requests
 * and its per-frame mesh update: traversal distances, registration results with their positions
 * and right directions, detected turns, and single-slot next-turn and drawing data. The
 * constructor sizes the per-distance buffers by distancesCount and the turn list by turnsCount.
 * Dispose must be called, because everything uses Allocator.Persistent. Clear empties only the two
 * lists between requests; the fixed arrays keep their contents until overwritten.
 */
using System;
using Drasario.RacingLine.DOTS;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Racing.RacingLine
{
    public struct RacingLineMeshTopologyData : IDisposable
    {
        public NativeArray<float> requestDistances;
        public NativeList<RacingLineRegistrationData> requestRegistrationDataList;
        public NativeArray<float3> requestRegistrationDataPositions;
        public NativeArray<float3> requestRegistrationDataRightDirections;
        public NativeList<RacingLineTurn> turns;
        public NativeArray<NextTurnData> nextTurnData;
        public NativeArray<RacingLinesDrawingData> drawingData;

        public RacingLineMeshTopologyData(int distancesCount, int turnsCount)
        {
            requestDistances = new NativeArray<float>(distancesCount, Allocator.Persistent);
            // The lists start empty with this capacity, while the arrays are fixed at
            // distancesCount entries; the mesh update reads the list length to learn how many
            // dashes were actually found.
            requestRegistrationDataList = new NativeList<RacingLineRegistrationData>(distancesCount, Allocator.Persistent);
            requestRegistrationDataPositions = new NativeArray<float3>(distancesCount, Allocator.Persistent);
            requestRegistrationDataRightDirections = new NativeArray<float3>(distancesCount, Allocator.Persistent);
            turns = new NativeList<RacingLineTurn>(turnsCount, Allocator.Persistent);
            // Single-element arrays act as shared mutable slots. Starting with no turn, distance
            // float.MaxValue and braking distance 0 means no braking zone is drawn until a turn is
            // computed.
            nextTurnData = new NativeArray<NextTurnData>(1, Allocator.Persistent);
            nextTurnData[0] = new NextTurnData(false, float.MaxValue, 0);
            drawingData = new NativeArray<RacingLinesDrawingData>(1, Allocator.Persistent);
            drawingData[0] = RacingLinesDrawingData.INVALID;
        }

        public void Dispose()
        {
            // Each buffer is checked before disposal, so Dispose also works on a
            // default-constructed value whose buffers were never allocated, and on a second call
            // through the same variable.
            if (requestDistances.IsCreated)
            {
                requestDistances.Dispose();
            }
            if (requestRegistrationDataList.IsCreated)
            {
                requestRegistrationDataList.Dispose();
            }
            if (requestRegistrationDataPositions.IsCreated)
            {
                requestRegistrationDataPositions.Dispose();
            }
            if (requestRegistrationDataRightDirections.IsCreated)
            {
                requestRegistrationDataRightDirections.Dispose();
            }
            if (turns.IsCreated)
            {
                turns.Dispose();
            }
            if (nextTurnData.IsCreated)
            {
                nextTurnData.Dispose();
            }
            if (drawingData.IsCreated)
            {
                drawingData.Dispose();
            }
        }

        /// <summary>
        /// Only the first buffer is checked, because the constructor allocates all of them
        /// together.
        /// </summary>
        public bool IsCreated()
        {
            return requestDistances.IsCreated;
        }

        public void Clear()
        {
            // The fixed arrays are left as they are: positions and directions are overwritten by
            // the next request, and the turn and drawing slots are replaced wholesale.
            requestRegistrationDataList.Clear();
            turns.Clear();
        }
    }
}
