/*
 * Precomputes gear-box ratio tables for ECS code. For a level clamped to [0, 1], it asks the
 * mechanism data's params container for each of twelve ratios and keeps the ratio, its inverse,
 * its square and its inverse square in persistent native arrays. A further table holds a red-line
 * velocity per slot, and another holds the three gear inertias copied from the mechanism data.
 * Each table is exposed through a BlobAssetReference that is created once and then refreshed in
 * place when the table changes. Destroy releases all the native memory.
 */
using Drasario.DOTS;
using Unity.Collections;
using UnityEngine;
using Unity.Entities;
using UnityEngine.Serialization;

namespace Drasario.Vehicle.DOTS
{
    public class GearBoxRatios
    {
        /// <summary>
        /// Slots are indexed by GearBoxRatio values cast to int, and the slot at FinalRatioIndex is
        /// the one InvFinalRatio reads.
        /// </summary>
        private const int RatioCount = 12;
        private const int FinalRatioIndex = 11;
        /// <summary>
        /// GearInertias must supply exactly this many values, because NativeArray.CopyFrom requires
        /// equal lengths.
        /// </summary>
        private const int GearCount = 3;

        //general fields
        private GearBoxMechanismData _gearBoxMechanismData;

        //blobAssets to be used in GearBoxRatiosComponentsData
        private BlobAssetReference<NativeArray<float>> _ratioArrayBlobAssetReference;
        public BlobAssetReference<NativeArray<float>> RatioArrayBlobAssetReference
        {
            get { return _ratioArrayBlobAssetReference; }
        }
        private BlobAssetReference<NativeArray<float>> _invRatioArrayBlobAssetReference;
        public BlobAssetReference<NativeArray<float>> InvRatioArrayBlobAssetReference
        {
            get { return _invRatioArrayBlobAssetReference; }
        }
        private BlobAssetReference<NativeArray<float>> _squareRatioArrayBlobAssetReference;
        public BlobAssetReference<NativeArray<float>> SquareRatioArrayBlobAssetReference
        {
            get { return _squareRatioArrayBlobAssetReference; }
        }
        private BlobAssetReference<NativeArray<float>> _invSquareRatioArrayBlobAssetReference;
        public BlobAssetReference<NativeArray<float>> InvSquareRatioArrayBlobAssetReference
        {
            get { return _invSquareRatioArrayBlobAssetReference; }
        }
        private BlobAssetReference<NativeArray<float>> _longitudinalVelocityAtRedLineArrayBlobAssetReference;
        public BlobAssetReference<NativeArray<float>> LongitudinalVelocityAtRedLineArrayBlobAssetReference
        {
            get { return _longitudinalVelocityAtRedLineArrayBlobAssetReference; }
        }
        private BlobAssetReference<NativeArray<float>> _gearInertiaNativeArrayBlobAssetReference;
        public BlobAssetReference<NativeArray<float>> GearInertiaNativeArrayBlobAssetReference
        {
            get { return _gearInertiaNativeArrayBlobAssetReference; }
        }

        /// <summary>
        /// Reads the cached inverse, so it is 0 when that ratio is 0 and reflects only the level
        /// set by the latest SetRatioLevel.
        /// </summary>
        public float InvFinalRatio
        {
            get { return _invRatioArray[FinalRatioIndex]; }
        }

        //NativeArrays
        private NativeArray<float> _ratioArray = new NativeArray<float>(RatioCount, Allocator.Persistent);
        /// <summary>
        /// These are persistent allocations that live until Destroy; CreateNativeArrayIfEmpty
        /// reallocates any array that is no longer created.
        /// </summary>
        private NativeArray<float> _invRatioArray = new NativeArray<float>(RatioCount, Allocator.Persistent);
        private NativeArray<float> _squareRatioArray = new NativeArray<float>(RatioCount, Allocator.Persistent);
        private NativeArray<float> _invSquareRatioArray = new NativeArray<float>(RatioCount, Allocator.Persistent);
        private NativeArray<float> _longitudinalVelocityAtRedLineArray = new NativeArray<float>(RatioCount, Allocator.Persistent);
        private NativeArray<float> _gearInertiaNativeArray = new NativeArray<float>(GearCount, Allocator.Persistent);

        # region Constructor
        public GearBoxRatios(GearBoxMechanismData gearBoxMechanismData, float defaultLevel)
        {
            CreateGearBoxRatiosFromData(gearBoxMechanismData, defaultLevel);
        }

        internal void CreateGearBoxRatiosFromData(GearBoxMechanismData gearBoxMechanismData, float defaultLevel)
        {
            // Runs first so that arrays disposed by Destroy are reallocated before anything writes
            // into them.
            CreateNativeArrayIfEmpty();

            // Must be stored before SetRatioLevel, which reads ParamsDataContainer from it for
            // every slot.
            _gearBoxMechanismData = gearBoxMechanismData;
            _gearInertiaNativeArray.CopyFrom(gearBoxMechanismData.GearInertias.ToArray());
            UpdateGearInertiaNativeArrayBlobAssetReference();

            SetRatioLevel(defaultLevel);
        }

        /// <summary>
        /// Only the ratio level comes from the settings; the inertias and red-line velocities stay
        /// as they were.
        /// </summary>
        internal void ApplyDynamicSettings(DynamicSettings settings)
        {
            SetRatioLevel(settings.GearBoxRatioLevel);
        }
        #endregion

        /// <summary>
        /// Recomputes the four ratio-derived arrays and their blobs. The red-line velocity array is
        /// not refreshed here, so UpdateLongitudinalVelocityAtRedLineArray must run again after a
        /// level change.
        /// </summary>
        internal void SetRatioLevel(float level)
        {
            // Out-of-range levels are pinned before use, for example 1.4 becomes 1 and -0.2
            // becomes 0.
            level = Mathf.Clamp01(level);


            // Walks from GearBoxRatio.Reverse up to index 11 and computes every ratio at the same
            // level.
            for (GearBoxRatio ratioId = GearBoxRatio.Reverse; (int)ratioId < RatioCount; ratioId++)
            {
                float ratio = _gearBoxMechanismData.ParamsDataContainer.ComputeRatio(level, (int)ratioId);

                SetRatio(ratioId, ratio);
            }

            //Update BlobAssets
            UpdateAllRatioArrayBlobAssetReferences();
        }

        /// <summary>
        /// Fills the same slot in four arrays; a ratio of 2 stores 2, 0.5, 4 and 0.25.
        /// </summary>
        private void SetRatio(GearBoxRatio ratioId, float ratio)
        {
            int id = (int)ratioId;
        
            _ratioArray[id] = ratio;

            // A zero ratio gets an inverse of 0 instead of infinity, so products with the inverse
            // come out 0.
            if (ratio != 0)
            {
                _invRatioArray[id] = 1f / ratio;
            }
            else
            {
                _invRatioArray[id] = 0;
            }

            float squareRatio = ratio * ratio;

            _squareRatioArray[id] = squareRatio;

            // This is checked separately because a tiny nonzero ratio can square to 0 in float,
            // which would otherwise give an infinite inverse square.
            if (squareRatio != 0)
            {
                _invSquareRatioArray[id] = 1f / squareRatio;
            }
            else
            {
                _invSquareRatioArray[id] = 0;
            }
        }

        private void SetLongitudinalVelocityAtRedLine(GearBoxRatio ratioId, float longitudinalVelocityAtRedLine)
        {
            _longitudinalVelocityAtRedLineArray[(int)ratioId] = longitudinalVelocityAtRedLine;
        }

        internal void UpdateLongitudinalVelocityAtRedLineArray(float engineRedLine, float radius)
        {
            float a = (engineRedLine * InvFinalRatio) * radius;

            for (GearBoxRatio ratioId = GearBoxRatio.Reverse; (int)ratioId < RatioCount; ratioId++)
            {
                float longitudinalVelocityAtRedLine = a * _invRatioArray[(int)ratioId];

                SetLongitudinalVelocityAtRedLine(ratioId, longitudinalVelocityAtRedLine);
            }

            UpdateLongitudinalVelocityAtRedLineArrayBlobAssetReference();
        }
        /// <summary>
        /// Refreshes an existing blob in place through CopyFrom instead of replacing it, so the
        /// reference returned by the getter is unchanged; a new blob is created only when none
        /// exists yet.
        /// </summary>
        internal void UpdateGearInertiaNativeArrayBlobAssetReference()
        {
            if (_gearInertiaNativeArrayBlobAssetReference.IsCreated)
            {
                _gearInertiaNativeArrayBlobAssetReference.Value.CopyFrom(_gearInertiaNativeArray);
            }
            else
            {
                _gearInertiaNativeArrayBlobAssetReference = BlobAssetReference<NativeArray<float>>.Create(_gearInertiaNativeArray);
            }
        }

        internal void UpdateLongitudinalVelocityAtRedLineArrayBlobAssetReference()
        {
            if (_longitudinalVelocityAtRedLineArrayBlobAssetReference.IsCreated)
            {
                _longitudinalVelocityAtRedLineArrayBlobAssetReference.Value.CopyFrom(_longitudinalVelocityAtRedLineArray);
            }
            else
            {
                _longitudinalVelocityAtRedLineArrayBlobAssetReference = BlobAssetReference<NativeArray<float>>.Create(_longitudinalVelocityAtRedLineArray);
            }
        }


        /// <summary>
        /// Applies the same create-or-copy step to each of the four ratio blobs, while the red-line
        /// and inertia blobs are handled by their own methods.
        /// </summary>
        internal void UpdateAllRatioArrayBlobAssetReferences()
        {
            if (_ratioArrayBlobAssetReference.IsCreated)
            {
                _ratioArrayBlobAssetReference.Value.CopyFrom(_ratioArray);
            }
            else
            {
                _ratioArrayBlobAssetReference = BlobAssetReference<NativeArray<float>>.Create(_ratioArray);
            }

            if (_invRatioArrayBlobAssetReference.IsCreated)
            {
                _invRatioArrayBlobAssetReference.Value.CopyFrom(_invRatioArray);
            }
            else
            {
                _invRatioArrayBlobAssetReference = BlobAssetReference<NativeArray<float>>.Create(_invRatioArray);
            }

            if (_squareRatioArrayBlobAssetReference.IsCreated)
            {
                _squareRatioArrayBlobAssetReference.Value.CopyFrom(_squareRatioArray);
            }
            else
            {
                _squareRatioArrayBlobAssetReference = BlobAssetReference<NativeArray<float>>.Create(_squareRatioArray);
            }

            if (_invSquareRatioArrayBlobAssetReference.IsCreated)
            {
                _invSquareRatioArrayBlobAssetReference.Value.CopyFrom(_invSquareRatioArray);
            }
            else
            {
                _invSquareRatioArrayBlobAssetReference = BlobAssetReference<NativeArray<float>>.Create(_invSquareRatioArray);
            }
        }

        #region Certitudes
        private void CreateNativeArrayIfEmpty()
        {
            if (!_ratioArray.IsCreated) _ratioArray = new NativeArray<float>(RatioCount, Allocator.Persistent);
            if (!_invRatioArray.IsCreated) _invRatioArray = new NativeArray<float>(RatioCount, Allocator.Persistent);
            if (!_squareRatioArray.IsCreated) _squareRatioArray = new NativeArray<float>(RatioCount, Allocator.Persistent);
            if (!_invSquareRatioArray.IsCreated) _invSquareRatioArray = new NativeArray<float>(RatioCount, Allocator.Persistent);
            if (!_longitudinalVelocityAtRedLineArray.IsCreated) _longitudinalVelocityAtRedLineArray = new NativeArray<float>(RatioCount, Allocator.Persistent);
            if (!_gearInertiaNativeArray.IsCreated) _gearInertiaNativeArray = new NativeArray<float>(GearCount, Allocator.Persistent);
        }

        /// <summary>
        /// Disposes each blob that reports IsCreated, then the six persistent native arrays owned
        /// by this instance.
        /// </summary>
        public void Destroy()
        {
            if (_ratioArrayBlobAssetReference.IsCreated) _ratioArrayBlobAssetReference.Dispose();
            if (_invRatioArrayBlobAssetReference.IsCreated) _invRatioArrayBlobAssetReference.Dispose();
            if (_squareRatioArrayBlobAssetReference.IsCreated) _squareRatioArrayBlobAssetReference.Dispose();
            if (_invSquareRatioArrayBlobAssetReference.IsCreated) _invSquareRatioArrayBlobAssetReference.Dispose();
            if (_longitudinalVelocityAtRedLineArrayBlobAssetReference.IsCreated) _longitudinalVelocityAtRedLineArrayBlobAssetReference.Dispose();
            if (_gearInertiaNativeArrayBlobAssetReference.IsCreated) _gearInertiaNativeArrayBlobAssetReference.Dispose();

            _ratioArray.Dispose();
            _invRatioArray.Dispose();
            _squareRatioArray.Dispose();
            _invSquareRatioArray.Dispose();
            _longitudinalVelocityAtRedLineArray.Dispose();
            _gearInertiaNativeArray.Dispose();
        }
        #endregion
    }

}
