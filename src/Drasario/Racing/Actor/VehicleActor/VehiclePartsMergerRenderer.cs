/*
 * Feeds a merged mesh the live matrices of the nodes it was built from. For each attached
 * transform it keeps localToWorld, worldToLocal and a previous localToWorld in a structured
 * ComputeBuffer, which is bound as _CustomMatrices on the renderer's materials. Initialize must be
 * called once before rendering; after that, OnWillRenderObject refreshes the buffer at most once
 * per frame, and OnDestroy disposes it.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Graphics;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
    [RequireComponent(typeof(Renderer))]
    public class VehiclePartsMergerRenderer : MonoBehaviour
    {
        /// <summary>
        /// Slots per transform: i*3 holds localToWorld, i*3+1 holds worldToLocal and i*3+2 holds
        /// the previous localToWorld.
        /// </summary>
        private static readonly int PerTransformMatrixCount = 3;
        /// <summary>
        /// Byte stride per matrix: 16 floats of 4 bytes each.
        /// </summary>
        private static readonly int MatrixSize    = 4 * 4 * 4;
        /// <summary>
        /// Largest frame gap for which the stored previous matrix is kept.
        /// </summary>
        private static readonly int PreviousMatricesValidity = 5;
        private static readonly int CustomMatricesUniform = Shader.PropertyToID("_CustomMatrices");

        private int _lastUpdate = -1;
        private List<Transform> _attachedTransforms;
        private Matrix4x4[] _matrices;
        private ComputeBuffer _customMatrices;
        private Material[] _materials;
        public void Initialize(List<Transform> transforms)
        {
            // A second call logs an error and keeps the first buffer.
            if (_attachedTransforms != null)
            {
                Drasario.Common.Logger.LogError("VehiclePartsMergerRenderer", "Already initialized, this shouldnt happen!");
                return;
            }
            
            _attachedTransforms = transforms;

            int transformsCount = _attachedTransforms.Count;
            _matrices = new Matrix4x4[transformsCount * PerTransformMatrixCount];
            
            _customMatrices = new ComputeBuffer(transformsCount * PerTransformMatrixCount, MatrixSize, ComputeBufferType.Structured);
            _customMatrices.SetData(_matrices);

            BindBufferToMaterials();
        }

        private void OnDestroy()
        {
            _materials = null;
            _attachedTransforms = null;
            _matrices = null;

            if (_customMatrices != null)
            {
                _customMatrices.Dispose();
                _customMatrices = null;
            }
        }

        public void OnWillRenderObject()
        {
            // Refreshes once per frame, however many cameras render the object.
            if (_lastUpdate != Time.frameCount && _attachedTransforms != null)
            {
                int transformsCount = _attachedTransforms.Count;
                // Example: the last update was at frame 100. At frame 103 the gap of 3 is ≤ 5, so
                // slot 2 keeps frame 100's matrix. At frame 110 the gap of 10 is > 5, so slot 2 is
                // overwritten with the current matrix and previous equals current.
                bool skipPreviousMatrices = Time.frameCount - _lastUpdate <= PreviousMatricesValidity;

                for (int i = 0; i < transformsCount; ++i)
                {
                    _matrices[i * PerTransformMatrixCount]     = _attachedTransforms[i].localToWorldMatrix;
                    _matrices[i * PerTransformMatrixCount + 1] = _attachedTransforms[i].worldToLocalMatrix;

                    if (!skipPreviousMatrices)
                    {
                        _matrices[i * PerTransformMatrixCount + 2] = _matrices[i * PerTransformMatrixCount];
                    }
                }

                _customMatrices.SetData(_matrices);
                _lastUpdate = Time.frameCount;

                // set previous to the same (so that if it is only set once, it is static)
                for (int i = 0; i < transformsCount; ++i)
                {
                    _matrices[i * PerTransformMatrixCount + 2] = _matrices[i * PerTransformMatrixCount];
                }
            }
        }

        private void BindBufferToMaterials()
        {
            if (_materials == null)
            {
                _materials = gameObject.GetComponentNoAlloc<Renderer>().GetInstantiatedMaterials();
            }
            
            for (int i = 0, count = _materials.Length; i < count; i++)
            {
                _materials[i].SetBuffer(CustomMatricesUniform, _customMatrices);
            }
        } 
    }
}
