/*
 * Wraps one Addressables texture load handle that several claimants share, with each claimant kept
 * as an object in a set. The constructor registers the first claimant and AddInstance registers
 * others. Release removes one claimant and frees the handle once none remain. Dispose frees the
 * handle whenever it is still valid and then drops the set. GetTexture reports whether the handle
 * already holds a texture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Drasario.Racing.Vehicle.VehicleSnapshot.Helpers
{
    public class OperationHandleTexture2D : IDisposable
    {
        private AsyncOperationHandle<Texture2D> _asyncOperationHandle;

        /// <summary>
        /// A set, so adding the same claimant twice records it once, and a single Release then
        /// removes it.
        /// </summary>
        private HashSet<object> _instancesId = new HashSet<object>();

        public OperationHandleTexture2D(AsyncOperationHandle<Texture2D> asyncOperationHandle, object claimantInstanceId)
        {
            _asyncOperationHandle = asyncOperationHandle;

            _instancesId = new HashSet<object>();
            _instancesId.Add(claimantInstanceId);
        }


        public void Dispose()
        {
            // Releases any valid handle, so a load still running or failed is released too.
            if (_asyncOperationHandle.IsValid())
            {
                Addressables.Release(_asyncOperationHandle);
            }

            if (_instancesId != null)
            {
                _instancesId.Clear();
                _instancesId = null;
            }
        }

        public void AddInstance(object requestingObject)
        {
            _instancesId.Add(requestingObject);
        }

        public bool Release(object requestingObject)
        {
            _instancesId.Remove(requestingObject);

            if (_instancesId.Count <= 0)
            {
                if (_asyncOperationHandle.IsValid())
                {
                    Addressables.Release(_asyncOperationHandle);
                    // Resetting to default makes IsValid false, so a later Dispose or Release does
                    // not release the same handle a second time.
                    _asyncOperationHandle = default;
                }

                return true;
            }

            return false;
        }

        public bool GetTexture(out Texture2D texture)
        {
            if (_asyncOperationHandle.Result != null)
            {
                texture = _asyncOperationHandle.Result;
                return true;
            }

            texture = null;
            return false;
        }
    }
}
