/*
 * Moves an engineer with the player's finger and, once the touch ends, hands it to the nearest
 * overlapping drop handler that accepts it. InitBeforeStart must set the engineer before
 * StartSequence runs. StartSequence starts the drag, blocks camera roaming and hides the build and
 * warehouse panels. Each UpdateSequence either repositions the engineer or, after release, drops
 * it, resolves the target and pops the sequence. StopSequence reverses the camera and UI changes,
 * and _dropComplete ensures Drop is not called twice.
 */
using Drasario.Core.Inputs;
using Drasario.Common;
using UnityEngine;
using CameraManager = Drasario.Game.Camera.CameraManager;

namespace Drasario.GCU3.Game.PerformanceShop
{
    [AddComponentMenu("")]
    public class EngineerDragSequence : IPerformanceShopSequence
    {
        /// <summary>
        /// World height above the grid plane at which the engineer is held while dragged; also used
        /// on release to bring the probe point back down to the plane.
        /// </summary>
        public float EngineerSuspensionHeight { get { return _engineerSuspensionHeight; } set { _engineerSuspensionHeight = value; } }

        private PerformanceEngineer _draggedEngineer = null;

        [HideInInspector]
        public PerformanceEngineer DraggedEngineer { get { return _draggedEngineer; } private set { _draggedEngineer = value; } }

        [SerializeField, HideInInspector]
        private float _engineerSuspensionHeight = 3f;

        /// <summary>
        /// Radius of the sphere searched for drop handlers around the probe point on release.
        /// </summary>
        [SerializeField, HideInInspector]
        private float _validDropToleranceRadius = 1.5f;
        public float ValidDropToleranceRadius { get { return _validDropToleranceRadius; } set { _validDropToleranceRadius = value; } }

        /// <summary>
        /// Only y is ever set, to the engineer's Height, so the engineer's origin sits that far
        /// below the suspension point.
        /// </summary>
        private Vector3 _engineerHeight = Vector3.zero;
        private Vector2 _lastTouchPosition = Vector2.zero;

        /// <summary>
        /// True once Drop has been called or the start was aborted, so StopSequence does not drop
        /// again.
        /// </summary>
        private bool _dropComplete = false;

        /// <summary>
        /// Must be called before StartSequence, which reads DraggedEngineer.
        /// </summary>
        public void InitBeforeStart(PerformanceEngineer engineer)
        {
            DraggedEngineer = engineer;
        }

        public override void StartSequence()
        {
            base.StartSequence();
            // With nothing that can be dragged, the sequence ends straight away.
            if (null == DraggedEngineer || !DraggedEngineer.CanBeMoved())
            {
                Debug.Log("Cannot start an EngineerDragSequence with no engineer to drag, or one that can't be moved !");
                // Marked complete so StopSequence does not call Drop on an engineer that was never
                // dragged.
                _dropComplete = true;
                SelfPopSequence();
                return;
            }

            DraggedEngineer.Drag();
            _dropComplete = false;

            _engineerHeight.y = DraggedEngineer.Height;

            // Registered under this sequence so StopSequence can remove the same preventer.
            if (null != Shop.CameraFreeRoam)
                Shop.CameraFreeRoam.AddMotionPreventer(this);

            Shop.HideUI(UI.BuildPanel, true);
            Shop.HideUI(UI.Warehouse, true);
        }

        public override void StopSequence()
        {
            if (null != Shop.CameraFreeRoam)
                Shop.CameraFreeRoam.RemoveMotionPreventer(this);

            Shop.ShowUI(UI.BuildPanel, true);
            Shop.ShowUI(UI.Warehouse, true);

            // Covers a stop that happens before the touch is released, such as through
            // PauseSequence.
            if (false == _dropComplete)
                DraggedEngineer.Drop();
            DraggedEngineer = null;

            base.StopSequence();
        }

        /// <summary>
        /// A pause ends the drag instead of suspending it.
        /// </summary>
        public override void PauseSequence()
        {
            SelfPopSequence();
        }

        public override void UpdateSequence()
        {
            if (TouchDeviceInputManager.IsTouching(true))
            {
                _lastTouchPosition = TouchDeviceInputManager.GetTouchPosition(0);

                Vector3 touchedPosition = Shop.Grid.ScreenPointToWorldPositionOnGrid(_lastTouchPosition); // point on the grid plane
                Vector3 directionFromCameraToPoint = CameraManager.Instance.MainCamera.transform.position - touchedPosition;
                // Dividing by the normalized y makes the offset's y equal the suspension height,
                // so the point stays on the camera ray; with height 3 and y 0.5 the offset is 6
                // units long with a y of 3.
                Vector3 worldSpaceOffset = (_engineerSuspensionHeight / directionFromCameraToPoint.normalized.y) * directionFromCameraToPoint.normalized;
                Vector3 finalPosition = touchedPosition + worldSpaceOffset;

                DraggedEngineer.transform.position = finalPosition - _engineerHeight;
            }
            else
            {
                DraggedEngineer.Drop();

                // With suspension 3 and Height 1 the engineer sits 2 above the plane, so
                // subtracting 2 returns to plane height below the suspended point.
                Vector3 gridTilePositionAboveAnchor = DraggedEngineer.transform.position - Vector3.up * (_engineerSuspensionHeight - DraggedEngineer.Height);
                Collider[] overlappingColliders = UnityEngine.Physics.OverlapSphere(gridTilePositionAboveAnchor, _validDropToleranceRadius);
                // Sort overlapping drop handlers by distance
                System.Collections.Generic.List<Pair<float, IEngineerDropHandler>> sortedHandlers = new System.Collections.Generic.List<Pair<float, IEngineerDropHandler>>();
                for (int i = 0; i < overlappingColliders.Length; i++)
                {
                    IEngineerDropHandler dropHandler = overlappingColliders[i].gameObject.GetComponentInChildren<IEngineerDropHandler>();
                    if (null != dropHandler)
                    {
                        float distance = overlappingColliders[i].bounds.center.SqrDistance(gridTilePositionAboveAnchor);
                        // Insertion sort, nearest first: FindLastIndex gives -1 when nothing is
                        // closer, so the handler goes to index 0; distances 4, 1, 9 yield 1, 4, 9,
                        // and a tie is placed before earlier equal entries.
                        int insertIndex = sortedHandlers.FindLastIndex((pair) => { return pair.First < distance; });
                        ++insertIndex;
                        sortedHandlers.Insert(insertIndex, new Pair<float, IEngineerDropHandler>(distance, dropHandler));
                    }
                }

                bool foundObject = false;
                // Handlers are tried nearest first until one returns true.
                for (int i = 0; i < sortedHandlers.Count; i++)
                {
                    foundObject = sortedHandlers[i].Second.OnEngineerDropped(DraggedEngineer);
                    if (foundObject)
                        break;
                }

                // The cell occupant is a fallback only when no handler overlapped; if handlers
                // exist but all refuse, nothing else is tried, and the occupant's result is
                // ignored.
                if (false == foundObject && sortedHandlers.Count == 0)
                {
                    GridCell gridCellAtPosition = Shop.Grid.GetCellAtPosition(DraggedEngineer.transform.position);
                    if ((null != gridCellAtPosition) && (null != gridCellAtPosition.Occupant))
                    {
                        gridCellAtPosition.Occupant.OnEngineerDropped(DraggedEngineer);
                    }
                }

                // The sequence ends whether or not any handler accepted the engineer.
                _dropComplete = true;
                SelfPopSequence();
            }
        }

    }
}
