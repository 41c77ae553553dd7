/*
 * Owns three persistent float NativeArrays for differential gear inertias, gear ratios and their
 * squares. Each array is mirrored into a BlobAssetReference that other code reads through the
 * public properties. The constructor allocates the arrays zeroed, sets all three ratios to 1, then
 * builds the blobs. Later edits to the arrays reach the blobs only through the matching
 * Update...BlobAssetReference call, which updates an existing blob or creates one. Destroy
 * releases both the blobs and the arrays.
 */
using Drasario.Common;
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Physics;
using UnityEngine;

namespace Drasario.Vehicle.DOTS
{
    public class DifferentialRatios
    {
        private NativeArray<float> _gearInertiaArray;
        private NativeArray<float> _gearRatioArray;
        private NativeArray<float> _squareGearRatioArray;

        /// <summary>
        /// Blob copies of the arrays above, refreshed only by the two Update methods below.
        /// </summary>
        private BlobAssetReference<NativeArray<float>> _gearInertiaArrayBlobAssetReference;
        private BlobAssetReference<NativeArray<float>> _gearRatioArrayBlobAssetReference;
        private BlobAssetReference<NativeArray<float>> _squareGearRatioArrayBlobAssetReference;

        public BlobAssetReference<NativeArray<float>> GearInertiaArrayBlobAssetReference => _gearInertiaArrayBlobAssetReference;
        public BlobAssetReference<NativeArray<float>> GearRatioArrayBlobAssetReference => _gearRatioArrayBlobAssetReference;
        public BlobAssetReference<NativeArray<float>> SquareGearRatioArrayBlobAssetReference => _squareGearRatioArrayBlobAssetReference;

        public DifferentialRatios()
        {
            // Must run before SetGearRatio, which writes into the arrays by index.
            CreateNativeArrayIfEmpty();

            SetGearRatio(DifferentialGearRatio.InputCarrier, 1.0f);
            SetGearRatio(DifferentialGearRatio.FirstOutputPlanet, 1.0f);
            SetGearRatio(DifferentialGearRatio.SecondOutputPlanet, 1.0f);

            // Nothing sets inertias in the constructor, so this first blob holds the zeros from
            // the cleared allocation.
            UpdateGearInertiaNativeArrayBlobAssetReference();
            UpdateAllRatioArrayBlobAssetReferences();
        }

        private void CreateNativeArrayIfEmpty()
        {
            const Allocator allocator = Allocator.Persistent;
            const NativeArrayOptions clear = NativeArrayOptions.ClearMemory;
            // Each array is allocated only if it isn't already created, so a second call keeps
            // existing arrays and their values.
            if (!_gearInertiaArray.IsCreated) {
                // The inertia array is sized by DifferentialGear.Count, while both ratio arrays
                // are sized by DifferentialGearRatio.Count.
                _gearInertiaArray = new NativeArray<float>((int)DifferentialGear.Count, allocator, options: clear);
            }
            if (!_gearRatioArray.IsCreated) {
                _gearRatioArray = new NativeArray<float>((int)DifferentialGearRatio.Count, allocator, options: clear);
            }
            if (!_squareGearRatioArray.IsCreated) {
                _squareGearRatioArray = new NativeArray<float>((int)DifferentialGearRatio.Count, allocator, options: clear);
            }
        }

        private float GetSquareGearRatio(DifferentialGearRatio ratioId)
        {
            return _squareGearRatioArray[(int)ratioId];
        }

        private float GetGearInertia(DifferentialGear gear)
        {
            return _gearInertiaArray[(int)gear];
        }

        private void SetGearRatio(DifferentialGearRatio ratioId, float ratio)
        {
            // Negative ratios are clamped to 0, so -2 is stored as 0. The parallel array always
            // receives the Square() of the clamped value, keeping the two arrays in step.
            ratio = Mathf.Max(0.0f, ratio);
            _gearRatioArray[(int)ratioId] = ratio;
            _squareGearRatioArray[(int)ratioId] = ratio.Square();
        }

        internal void UpdateGearInertiaNativeArrayBlobAssetReference()
        {
            if (_gearInertiaArrayBlobAssetReference.IsCreated) {
                // When the blob already exists it is refreshed through CopyFrom and the field
                // keeps the same reference, so references handed out by the property are not
                // replaced.
                _gearInertiaArrayBlobAssetReference.Value.CopyFrom(_gearInertiaArray);
            }
            else {
                _gearInertiaArrayBlobAssetReference = BlobAssetReference<NativeArray<float>>.Create(_gearInertiaArray);
            }
        }

        internal void UpdateAllRatioArrayBlobAssetReferences()
        {
            if (_gearRatioArrayBlobAssetReference.IsCreated) {
                _gearRatioArrayBlobAssetReference.Value.CopyFrom(_gearRatioArray);
            }
            else {
                _gearRatioArrayBlobAssetReference = BlobAssetReference<NativeArray<float>>.Create(_gearRatioArray);
            }

            if (_squareGearRatioArrayBlobAssetReference.IsCreated) {
                _squareGearRatioArrayBlobAssetReference.Value.CopyFrom(_squareGearRatioArray);
            }
            else {
                _squareGearRatioArrayBlobAssetReference = BlobAssetReference<NativeArray<float>>.Create(_squareGearRatioArray);
            }
        }

        public void Destroy()
        {
            // Blobs are disposed only if created, but the three arrays are disposed
            // unconditionally. Call Destroy once, after the constructor has allocated them.
            if (_gearInertiaArrayBlobAssetReference.IsCreated) {
                _gearInertiaArrayBlobAssetReference.Dispose();
            }
            if(_gearRatioArrayBlobAssetReference.IsCreated) {
                _gearRatioArrayBlobAssetReference.Dispose();
            }
            if(_squareGearRatioArrayBlobAssetReference.IsCreated) {
                _squareGearRatioArrayBlobAssetReference.Dispose();
            }

            _gearInertiaArray.Dispose();
            _gearRatioArray.Dispose();
            _squareGearRatioArray.Dispose();
        }
    }
}
