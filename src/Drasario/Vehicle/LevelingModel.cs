/*
 * Holds level inputs, each clamped to 0..1, for only the level types passed to the constructor. A
 * dictionary maps each tracked type to its slot in a float array. The named properties and
 * SetLevels go through GetInput and TrySetInput, which look the type up there, while Level and the
 * indexer work on the array directly. Subclasses fix the tracked types by passing their own static
 * array.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Vehicle
{
    using DynamicSettingsLevelTypes = DynamicSettingsLevelType;

    [Serializable]
    public class LevelingModel
    {
        /// <summary>
        /// Holds one value per tracked type, in the order of the constructor's array; every write
        /// path clamps to 0..1.
        /// </summary>
        float[] _inputs;
        /// <summary>
        /// Maps a level type to its slot in _inputs; a type missing here is not tracked by this
        /// model.
        /// </summary>
        Dictionary<DynamicSettingsLevelTypes, int> _levelTypes = new Dictionary<DynamicSettingsLevelTypes, int>();

        #region LevelingModel

        /// <summary>
        /// Slot i belongs to levelTypes[i]; a type listed twice makes Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        public LevelingModel(DynamicSettingsLevelTypes[] levelTypes)
        {
            var count = levelTypes.Length;
            for (var i = 0; i < levelTypes.Length; i++)
            {
                _levelTypes.Add(levelTypes[i], i);
            }
            _inputs = new float[count];
        }

        /// <summary>
        /// Each property below reads -1 when its type is not tracked and drops the write, since
        /// TrySetInput's false result is discarded.
        /// </summary>
        public float MassLevel
        {
            get => GetInput(DynamicSettingsLevelTypes.Mass);
            set => TrySetInput(DynamicSettingsLevelTypes.Mass, value);
        }

        public float InertiaTensorSizeLevel
        {
            get => GetInput(DynamicSettingsLevelTypes.InertiaTensorSize);
            set => TrySetInput(DynamicSettingsLevelTypes.InertiaTensorSize, value);
        }

        public float EngineRpmLevel
        {
            get => GetInput(DynamicSettingsLevelTypes.EngineRpm);
            set => TrySetInput(DynamicSettingsLevelTypes.EngineRpm, value);
        }

        public float EngineLowRpmTorqueCurveLevel
        {
            get => GetInput(DynamicSettingsLevelTypes.EngineLowRpmTorqueCurve);
            set => TrySetInput(DynamicSettingsLevelTypes.EngineLowRpmTorqueCurve, value);
        }

        public float EngineHighRpmTorqueCurveLevel
        {
            get => GetInput(DynamicSettingsLevelTypes.EngineHighRpmTorqueCurve);
            set => TrySetInput(DynamicSettingsLevelTypes.EngineHighRpmTorqueCurve, value);
        }

        public float GearBoxEfficiencyLevel
        {
            get => GetInput(DynamicSettingsLevelTypes.GearBoxEfficiency);
            set => TrySetInput(DynamicSettingsLevelTypes.GearBoxEfficiency, value);
        }

        public float GearBoxShiftingLevel
        {
            get => GetInput(DynamicSettingsLevelTypes.GearBoxShifting);
            set => TrySetInput(DynamicSettingsLevelTypes.GearBoxShifting, value);
        }

        public float LateralFrictionLevel
        {
            get => GetInput(DynamicSettingsLevelTypes.LateralFriction);
            set => TrySetInput(DynamicSettingsLevelTypes.LateralFriction, value);
        }

        public float LongitudinalFrictionLevel
        {
            get => GetInput(DynamicSettingsLevelTypes.LongitudinalFriction);
            set => TrySetInput(DynamicSettingsLevelTypes.LongitudinalFriction, value);
        }

        public float DriftToLongitudinalBoostLevel
        {
            get => GetInput(DynamicSettingsLevelTypes.DriftToLongitudinalBoost);
            set => TrySetInput(DynamicSettingsLevelTypes.DriftToLongitudinalBoost, value);
        }

        public float BrakingLevel
        {
            get => GetInput(DynamicSettingsLevelTypes.Braking);
            set => TrySetInput(DynamicSettingsLevelTypes.Braking, value);
        }

        public float KersLevel
        {
            get => GetInput(DynamicSettingsLevelTypes.Kers);
            set => TrySetInput(DynamicSettingsLevelTypes.Kers, value);
        }

        public float DragCoefficientLevel
        {
            get => GetInput(DynamicSettingsLevelTypes.DragCoefficient);
            set => TrySetInput(DynamicSettingsLevelTypes.DragCoefficient, value);
        }

        public float SideForceCoefficientLevel
        {
            get => GetInput(DynamicSettingsLevelTypes.SideForceCoefficient);
            set => TrySetInput(DynamicSettingsLevelTypes.SideForceCoefficient, value);
        }

        public float LiftCoefficientLevel
        {
            get => GetInput(DynamicSettingsLevelTypes.LiftCoefficient);
            set => TrySetInput(DynamicSettingsLevelTypes.LiftCoefficient, value);
        }

        public float WearLevel
        {
            get => GetInput(DynamicSettingsLevelTypes.Wear);
            set => TrySetInput(DynamicSettingsLevelTypes.Wear, value);
        }

        public float Level
        {
            // Returns the mean of all slots, e.g. inputs 0.2 and 0.6 give 0.4.
            get => _inputs.Sum() / _inputs.Length;
            set
            {
                // One clamped value goes to every slot, so setting 1.5 makes each input 1.
                var v = Mathf.Clamp01(value);
                for (int i = 0; i < _inputs.Length; i++) _inputs[i] = v;
            }
        }

        /// <summary>
        /// The index is the slot position from the constructor's array, not the enum value; an
        /// index outside 0..count-1 throws IndexOutOfRangeException.
        /// </summary>
        [HideInInspector]
        public float this[int index]
        {
            get => _inputs[index];
            set
            {
                _inputs[index] = Mathf.Clamp01(value);
            }
        }

        /// <summary>
        /// Clears and drops both collections; afterwards any property, indexer or SetLevels call
        /// dereferences null, so the instance must not be used again.
        /// </summary>
        public virtual void Destroy()
        {
            if (_levelTypes != null)
            {
                _levelTypes.Clear();
                _levelTypes = null;
            }
            _inputs = null;
        }

        float GetInput(DynamicSettingsLevelTypes levelType)
        {
            // -1 lies outside the clamped 0..1 range, so callers can tell an untracked type from a
            // real level.
            return !_levelTypes.TryGetValue(levelType, out var index) ? -1 : _inputs[index];
        }

        bool TrySetInput(DynamicSettingsLevelTypes levelType, float input)
        {
            // An untracked type leaves _inputs unchanged.
            if (!_levelTypes.TryGetValue(levelType, out var index))
            {
                return false;
            }
            _inputs[index] = Mathf.Clamp01(input);
            return true;
        }

        #endregion

        public void SetLevels(DynamicSettings dynamicSettings)
        {
            var levels = dynamicSettings.Levels;
            // Walks enum values from Mass up to integer 20 and indexes Levels by each value's
            // integer, so Levels needs an entry at each of those positions; TrySetInput drops
            // values for types this model does not track.
            for(var type = DynamicSettingsLevelTypes.Mass; (int) type < 21; type++)
            {
                TrySetInput(type, levels[(int) type]);
            }
        }
    }
}
