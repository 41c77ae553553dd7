/*
 * Stores one float level per DynamicSettingsLevelType in an array sized by its Count entry,
 * exposed through named properties, an indexer and an averaged Level. Every write path goes
 * through SetLevel or Set(float[]) and raises a dirty flag that stays set until ClearDirty. Add
 * applies offsets on top of the current levels, Levels hands out a copy of the array, and equality
 * and hashing compare the levels slot by slot.
 */
using Drasario.Common;
using System;
using System.Runtime.CompilerServices;

namespace Drasario.Vehicle
{
    [Serializable]
    public class DynamicSettings : IEquatable<DynamicSettings>
    {
        /// <summary>
        /// Raised by every write, including writes of an unchanged value; only ClearDirty lowers
        /// it.
        /// </summary>
        private bool _isDirty = false;
        /// <summary>
        /// One slot per level type, indexed by the enum cast to int; the constructors fill it.
        /// </summary>
        private float[] _levels = new float[(int)DynamicSettingsLevelType.Count];

        public DynamicSettings(float level)
        {
            Set(level);
        }

        /// <summary>
        /// Copies levels.Length entries. A shorter array leaves the remaining slots at 0, and one
        /// longer than Count makes Array.Copy throw.
        /// </summary>
        public DynamicSettings(float[] levels)
        {
            Set(levels);
        }

        /// <summary>
        /// Copies the other instance's levels into this instance's own array, so the two keep
        /// separate arrays.
        /// </summary>
        public DynamicSettings(DynamicSettings dynamicSettings)
        {
            Set(dynamicSettings);
        }

        internal bool IsDirty
        {
            get { return _isDirty; }
        }

        /// <summary>
        /// Handing out a clone means a caller editing the returned array changes neither _levels
        /// nor the dirty flag.
        /// </summary>
        public float[] Levels
        {
            get
            {
                // !!!! Must clone array here !!!
                return (float[])_levels.Clone();
            }
        }

        #region Properties

        /// <summary>
        /// Each named level reads its slot directly and writes through SetLevel, so setting it
        /// marks the settings dirty.
        /// </summary>
        public float MassLevel
        {
            get
            {
                return _levels[(int)DynamicSettingsLevelType.Mass];
            }
            set
            {
                SetLevel((int)DynamicSettingsLevelType.Mass, value);
            }
        }

        public float InertiaTensorSizeLevel
        {
            get
            {
                return _levels[(int)DynamicSettingsLevelType.InertiaTensorSize];
            }
            set
            {
                SetLevel((int)DynamicSettingsLevelType.InertiaTensorSize, value);
            }
        }

        public float EngineRpmLevel
        {
            get
            {
                return _levels[(int)DynamicSettingsLevelType.EngineRpm];
            }
            set
            {
                SetLevel((int)DynamicSettingsLevelType.EngineRpm, value);
            }
        }

        public float EngineLowRpmTorqueCurveLevel
        {
            get
            {
                return _levels[(int)DynamicSettingsLevelType.EngineLowRpmTorqueCurve];
            }
            set
            {
                SetLevel((int)DynamicSettingsLevelType.EngineLowRpmTorqueCurve, value);
            }
        }

        public float EngineHighRpmTorqueCurveLevel
        {
            get
            {
                return _levels[(int)DynamicSettingsLevelType.EngineHighRpmTorqueCurve];
            }
            set
            {
                SetLevel((int)DynamicSettingsLevelType.EngineHighRpmTorqueCurve, value);
            }
        }

        public float GearBoxEfficiencyLevel
        {
            get
            {
                return _levels[(int)DynamicSettingsLevelType.GearBoxEfficiency];
            }
            set
            {
                SetLevel((int)DynamicSettingsLevelType.GearBoxEfficiency, value);
            }
        }

        public float GearBoxRatioLevel
        {
            get
            {
                return _levels[(int)DynamicSettingsLevelType.GearBoxRatio];
            }
            set
            {
                SetLevel((int)DynamicSettingsLevelType.GearBoxRatio, value);
            }
        }

        public float GearBoxShiftingLevel
        {
            get
            {
                return _levels[(int)DynamicSettingsLevelType.GearBoxShifting];
            }
            set
            {
                SetLevel((int)DynamicSettingsLevelType.GearBoxShifting, value);
            }
        }

        public float LateralFrictionLevel
        {
            get
            {
                return _levels[(int)DynamicSettingsLevelType.LateralFriction];
            }
            set
            {
                SetLevel((int)DynamicSettingsLevelType.LateralFriction, value);
            }
        }

        public float LongitudinalFrictionLevel
        {
            get
            {
                return _levels[(int)DynamicSettingsLevelType.LongitudinalFriction];
            }
            set
            {
                SetLevel((int)DynamicSettingsLevelType.LongitudinalFriction, value);
            }
        }

        public float DriftToLongitudinalBoostLevel
        {
            get
            {
                return _levels[(int)DynamicSettingsLevelType.DriftToLongitudinalBoost];
            }
            set
            {
                SetLevel((int)DynamicSettingsLevelType.DriftToLongitudinalBoost, value);
            }
        }

        public float BrakingLevel
        {
            get
            {
                return _levels[(int)DynamicSettingsLevelType.Braking];
            }
            set
            {
                SetLevel((int)DynamicSettingsLevelType.Braking, value);
            }
        }

        public float KersLevel
        {
            get
            {
                return _levels[(int)DynamicSettingsLevelType.Kers];
            }
            set
            {
                SetLevel((int)DynamicSettingsLevelType.Kers, value);
            }
        }

        public float DragCoefficientLevel
        {
            get
            {
                return _levels[(int)DynamicSettingsLevelType.DragCoefficient];
            }
            set
            {
                SetLevel((int)DynamicSettingsLevelType.DragCoefficient, value);
            }
        }

        public float SideForceCoefficientLevel
        {
            get
            {
                return _levels[(int)DynamicSettingsLevelType.SideForceCoefficient];
            }
            set
            {
                SetLevel((int)DynamicSettingsLevelType.SideForceCoefficient, value);
            }
        }

        public float LiftCoefficientLevel
        {
            get
            {
                return _levels[(int)DynamicSettingsLevelType.LiftCoefficient];
            }
            set
            {
                SetLevel((int)DynamicSettingsLevelType.LiftCoefficient, value);
            }
        }

        public float AeroDampingLevel
        {
            get
            {
                return _levels[(int)DynamicSettingsLevelType.AeroDamping];
            }
            set
            {
                SetLevel((int)DynamicSettingsLevelType.AeroDamping, value);
            }
        }

        public float AeroLateralDampingLevel
        {
            get
            {
                return _levels[(int)DynamicSettingsLevelType.AeroLateralDamping];
            }
            set
            {
                SetLevel((int)DynamicSettingsLevelType.AeroLateralDamping, value);
            }
        }

        public float AeroLoadLevel
        {
            get
            {
                return _levels[(int)DynamicSettingsLevelType.AeroLoad];
            }
            set
            {
                SetLevel((int)DynamicSettingsLevelType.AeroLoad, value);
            }
        }

        public float AeroGroundLoadLevel
        {
            get
            {
                return _levels[(int)DynamicSettingsLevelType.AeroGroundLoad];
            }
            set
            {
                SetLevel((int)DynamicSettingsLevelType.AeroGroundLoad, value);
            }
        }

        public float WearLevel
        {
            get
            {
                return _levels[(int)DynamicSettingsLevelType.Wear];
            }
            set
            {
                SetLevel((int)DynamicSettingsLevelType.Wear, value);
            }
        }

        public float Level
        {
            get
            {
                // Mean of all slots, so every level at 1.2 gives 1.2. Setting Level writes the
                // same value to every slot.
                return _levels.Sum() / (int)DynamicSettingsLevelType.Count;
            }
            set
            {
                Set(value);
            }
        }

        /// <summary>
        /// Indexer by level type, with the same dirty-marking write path as the named properties.
        /// </summary>
        public float this[DynamicSettingsLevelType levelType]
        {
            get
            {
                return _levels[(int)levelType];
            }
            set
            {
                SetLevel((int)levelType, value);
            }
        }

        #endregion

        #region Functions

        internal void ClearDirty()
        {
            _isDirty = false;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Starts from 100 × Level truncated to int and adds each slot's hash weighted by index
            // + 1; unchecked lets the sum wrap on overflow. Equal levels give equal hashes.
            int hash = (int)(100f * Level);
            unchecked
            {
                for (int i = 0; i < (int)DynamicSettingsLevelType.Count; ++i)
                {
                    hash += (i + 1) * _levels[i].GetHashCode();
                }
            }
            return hash;
        }

        /// <inheritdoc />
        public bool Equals(DynamicSettings other)
        {
            unchecked
            {
                for (int i = 0; i < (int)DynamicSettingsLevelType.Count; ++i)
                {
                    // Exact float comparison per slot, so any difference, even 1e-7, makes the
                    // settings unequal. A null argument throws at the first slot.
                    if (_levels[i] != other._levels[i])
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        internal void Destroy()
        {
            // After Destroy the array is gone, so any later level read or write throws.
            _levels = null;
        }

        internal DynamicSettings Clone()
        {
            // The copy is built through Set(float[]), so it starts dirty.
            return new DynamicSettings(_levels);
        }

        internal void Set(float level)
        {
            for (int i = 0; i < (int)DynamicSettingsLevelType.Count; ++i)
            {
                // Every slot receives the same level.
                SetLevel(i, level, true);
            }
        }

        internal void Set(float[] levels)
        {
            Array.Copy(levels, _levels, levels.Length);
            // One dirty mark covers the whole copy.
            _isDirty = true;
        }

        internal void Set(DynamicSettings dynamicSettings)
        {
            Set(dynamicSettings._levels);
        }

        internal void Add(float level)
        {
            for (int i = 0; i < (int)DynamicSettingsLevelType.Count; ++i)
            {
                // Shifts each slot by the same offset, so 1.0 with an offset of 0.25 becomes 1.25.
                SetLevel(i, _levels[i] + level);
            }
        }

        internal void Add(float[] levels)
        {
            for (int i = 0; i < (int)DynamicSettingsLevelType.Count; ++i)
            {
                // levels needs at least Count entries or indexing throws; each sum goes through
                // SetLevel.
                SetLevel(i, _levels[i] + levels[i]);
            }
        }

        internal void Add(DynamicSettings dynamicSettings)
        {
            Add(dynamicSettings._levels);
        }

        public void SetLevel(DynamicSettingsLevelType levelType, float value)
        {
            SetLevel((int)levelType, value);
        }

        private void SetLevel(int index, float value, bool withoutNotify = false)
        {
            _levels[index] = value;
            _isDirty = true;
        }

        public float GetLevel(DynamicSettingsLevelType[] levelTypes)
        {
            int levelTypeCount = levelTypes.Length;
            // An empty list returns 0 instead of dividing by zero.
            if (levelTypeCount == 0)
            {
                return 0f;
            }
            float levelSum = 0f;
            for (int i = 0; i < levelTypeCount; ++i)
            {
                // Duplicate types count each time they appear: Mass, Mass and Braking at 1, 1 and
                // 0.5 average (1 + 1 + 0.5) / 3 ≈ 0.83.
                levelSum += this[levelTypes[i]];
            }
            levelSum /= levelTypeCount;
            return levelSum;
        }

        #endregion
    }
}
