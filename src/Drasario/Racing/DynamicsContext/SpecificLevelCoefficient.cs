/*
 * Serializable pair linking a dynamic-settings level type with a coefficient, so both can be
 * edited together as one inspector entry.
 */
using Drasario.Vehicle;
using System;
using UnityEngine;
using Unity.Mathematics;
using Drasario.Serialization;

namespace Drasario.Racing.DynamicsContext
{
    [Serializable]
    internal struct SpecificLevelCoefficient
    {
        public DynamicSettingsLevelType Type;
        /// <summary>
        /// Range only clamps the value in the Inspector; the constructor stores whatever it is
        /// given.
        /// </summary>
        [Range(0, 1)] public float LevelCoefficient;

        public SpecificLevelCoefficient(DynamicSettingsLevelType type, float levelCoefficient)
        {
            Type = type;
            LevelCoefficient = levelCoefficient;
        }
    }
}
