/*
 * Shows a vehicle snapshot sprite in an Image by requesting it from the snapshot database, with at
 * most one load in flight. A request made while another is pending replaces any earlier queued
 * one, so only the latest waits; OnSnapshotTaken shows the result and then starts that queued
 * request. The handler owns the sprite it displays and destroys it, with its texture, when it is
 * replaced or when the object is destroyed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Drasario.Racing.Vehicle.Save;
using Drasario.Racing.Vehicle.VehicleSnapshot;

namespace Drasario.GCU3.UI
{
    public abstract class SnapshotHandler<T_Data> : MonoBehaviour where T_Data : class
    {
        [SerializeField]
        private Image _image = null;
        #region Runtime Data
        private Sprite _instanciedSprite = null;
        /// <summary>
        /// _pendingData marks a load in flight; _nextData holds the single queued request and is
        /// overwritten by each newer one.
        /// </summary>
        private T_Data _pendingData = null;
        private T_Data _nextData = null;
        #endregion

        #region Public Interface
        public void RequestSnapshot(in T_Data wantedSnapshotData)
        {
            if (_pendingData != null)
            {
                _nextData = wantedSnapshotData;
            }
            else
            {
                _pendingData = wantedSnapshotData;
                LoadOrRefreshSnapshot(in _pendingData);
            }
        }
        #endregion

        #region Unity Events
        protected void OnDestroy()
        {
            _pendingData = null;
            _nextData = null;

            DestroySpriteIfNeeded(ref _instanciedSprite);
        }
        #endregion

        private void OnSnapshotTaken(VehicleSaveData vehicleSaveData, Sprite sprite)
        {
            SetSprite(in sprite);

            if (_nextData != null)
            {
                _pendingData = _nextData;
                _nextData = null;

                LoadOrRefreshSnapshot(in _pendingData);
            }
            else
            {
                _pendingData = null;
                _nextData = null;
            }
        }

        protected void SetSprite(in Sprite sprite)
        {
            // Without an Image the sprite is neither displayed nor kept, so it is not destroyed
            // later either.
            if (_image == null) { return; }

            if (_instanciedSprite != null)
            {
                DestroySpriteIfNeeded(ref _instanciedSprite);
            }

            _instanciedSprite = sprite;
            _image.sprite = sprite;
        }

        private static void DestroySpriteIfNeeded(ref Sprite sprite)
        {
            if (sprite != null)
            {
                // The texture is destroyed as well, because destroying the sprite alone does not
                // free it.
                UnityEngine.Object.Destroy(sprite.texture);
                UnityEngine.Object.Destroy(sprite);
                sprite = null;
            }
        }

        private void LoadOrRefreshSnapshot(in T_Data snapshotData)
        {
            VehicleSaveData vehicleSaveData = snapshotData as VehicleSaveData;

            VehicleSnapshotManager.Instance.SnapshotDatabase.LoadOrRefreshSnapshot(vehicleSaveData, OnSnapshotTaken, claimantObjectInstanceId: gameObject.GetInstanceID());
        }
    }


    public sealed class VehicleSnapshotHandler : SnapshotHandler<VehicleSaveData>
    {
    }
}
