/*
 * Keeps a notification object placed on a building and runs an upgrade callback on request. Attach
 * parents it to the building, stores the callback and subscribes to BoundsRefreshed, and every
 * bounds change recomputes the position. Positioning waits until Start has captured the base
 * rotation, so Start repositions the object if Attach ran first. Detach, which also runs on
 * destroy, unsubscribes and drops the building and the callback.
 */
using System;

using UnityEngine;

using Drasario.Common;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public class UpgradeNotification : MonoBehaviour
    {
        /// <summary>
        /// Position is the bounds center, plus AnchorRatio.Multiply applied to the bounds extents,
        /// plus AnchorOffset, which is added last in world units.
        /// </summary>
        [SerializeField, HideInInspector] private Vector3 _anchorRatio = new Vector3(-1.0f, 0.0f, -1.0f);
        [SerializeField, HideInInspector] private Vector3 _anchorOffset = Vector3.zero;

        private bool _started = false;
        private IBuilding _relatedBuilding = null;
        private Action _upgradeAction = null;
        private Quaternion _baseLocalRotation;

        public Vector3 AnchorRatio { get => _anchorRatio; set => _anchorRatio = value; }
        public Vector3 AnchorOffset { get => _anchorOffset; set => _anchorOffset = value; }

        private void Start()
        {
            _baseLocalRotation = transform.localRotation;
            _started = true;
            // Casting to UnityEngine.Object uses Unity's overloaded null comparison, so a
            // destroyed building counts as null.
            if ((UnityEngine.Object)_relatedBuilding != null)
            {
                RefreshLocalTransform();
            }
        }

        private void OnDestroy()
        {
            Detach();
        }

        public void Attach(IBuilding building, Action upgradeAction)
        {
            // Unsubscribes from any earlier building first, so re-attaching leaves no handler on
            // the old one.
            Detach();
            // worldPositionStays is false, and RefreshLocalTransform sets the position afterwards
            // anyway.
            transform.SetParent(((Component)building).transform, false);
            _relatedBuilding = building;
            _upgradeAction = upgradeAction;
            _relatedBuilding.BoundsRefreshed += OnBoundsRefreshed;
            RefreshLocalTransform();
        }

        /// <summary>
        /// Returns false when no callback is stored, for example after Detach.
        /// </summary>
        public bool NotifyUpgrade()
        {
            if (_upgradeAction != null)
            {
                _upgradeAction();
                return true;
            }
            return false;
        }

        private void RefreshLocalTransform()
        {
            if (_started)
            {
                // The local rotation captured in Start is applied as the world rotation.
                transform.rotation = _baseLocalRotation;
                transform.position = _relatedBuilding.CurrentBounds.center + AnchorRatio.Multiply(_relatedBuilding.CurrentBounds.extents) + AnchorOffset;
            }
        }

        private void Detach()
        {
            if ((UnityEngine.Object)_relatedBuilding != null)
            {
                _relatedBuilding.BoundsRefreshed -= OnBoundsRefreshed;
                _relatedBuilding = null;
            }
            _upgradeAction = null;
        }

        private void OnBoundsRefreshed(Bounds oldBounds, Bounds newBounds)
        {
            RefreshLocalTransform();
        }
    }

}
