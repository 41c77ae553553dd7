/*
 * Serializable distance and lateral deviation used to place vehicles along a racing line.
 */
using System;
using UnityEngine;

namespace Drasario.Racing.Game.VehiclesPlacement
{
    [Serializable]
    public struct RacingLinePlacementSettings
    {
        public float distance;
        public float lateralDeviation;
    }
}
