/*
 * Moves a configured list of TransformDispatcherData objects under target transforms resolved from
 * a root, by default once at Start. Dispatch first asks every entry's TryDispatch for a target,
 * then reparents each matched object and sets its local position and rotation from the entry's
 * offsets. The component can also switch all entries active or inactive, and it destroys their
 * game objects when it is destroyed itself. Null list entries are logged as warnings and skipped
 * in every loop.
 */
using System.Collections.Generic;

using Drasario.Common;

using UnityEngine;

using UObject = UnityEngine.Object;

namespace Drasario.GCU3.TransformDispatcher
{
    /// <summary>
    /// Allow to dispatch some gameobject to other transform using settings.
    /// Require to add TransformDispatcher data on the gameobject that need to be dispatch.
    /// To dispatch, you need to add a TransformDispatcherData with a specific 'TransformDispatcherTypeIdentifierData'.
    /// </summary>
    public sealed class TransformDispatcher : MonoBehaviour
    {
        [SerializeField]
        private bool _dispatchAtStart = true;
        [SerializeField]
        private Transform _rootTransform;
        [SerializeField]
        private List<TransformDispatcherData> _transformDispatcherData = new List<TransformDispatcherData>();
        public List<TransformDispatcherData> TransformDispatcherData => _transformDispatcherData;


        /// <summary>
        /// Dispatched objects may sit under other parents, so they are destroyed explicitly instead
        /// of going away with this hierarchy.
        /// </summary>
        private void OnDestroy()
        {
            if (_transformDispatcherData is not null)
            {
                foreach (var tdd in _transformDispatcherData)
                {
                    if (tdd == null)
                    {
                        IDrasarioLogger.LogWarning<GCU3Tags.TransformDispatcher>($"A TransformDispatcherData is null. You should refresh TransformDispatcher.");
                        continue;
                    }

                    if (tdd != null)
                        Destroy(tdd.gameObject);
                }
            }
        }

        private void Start()
        {
            if (_dispatchAtStart)
                Dispatch();
        }
        
        /// <summary>
        /// Dispatch TransformDispatcherData allmatching TransformDispatcherData inside this TransformDispatcher.
        /// </summary>
        /// <param name="overridingTransform">The overriding transform is used only when the root transform is null.</param>
        public void Dispatch(Transform overridingTransform = null)
        {
            // Unity's overloaded null check is used, so a destroyed root transform
            // is replaced by the overriding transform.
            Transform parentTransformToUse = _rootTransform != null ? _rootTransform : overridingTransform;
            if (parentTransformToUse == null)
            {
                IDrasarioLogger.LogWarning<GCU3Tags.TransformDispatcher>($"No root transform to dispatch from.");
                return;
            }
            // All targets are resolved before any object is moved, so every TryDispatch call sees
            // the hierarchy as it was when Dispatch started.
            var dispatchResult = GetDispatchInfo(parentTransformToUse);
            foreach (var kvp in dispatchResult)
            {
                TransformDispatcherData transformDispatcherData = kvp.Key;
                Transform targetTransform = kvp.Value;

                // Offsets are Euler degrees; for example, a RotationOffset of (0, 90, 0) turns the
                // object 90 degrees about the target's local Y axis.
                Quaternion newQuaternion = Quaternion.Euler(transformDispatcherData.RotationOffset);
                transformDispatcherData.transform.SetParent(targetTransform);
                // Setting the local pose after reparenting replaces the world pose that SetParent
                // kept, so the final placement is the offset relative to the target.
                transformDispatcherData.transform.SetLocalPositionAndRotation(transformDispatcherData.PositionOffset, newQuaternion);
            }
        }
        
        public void EnableTransformDispatcherData(bool enable)
        {
            foreach (var tdd in _transformDispatcherData)
            {
                if (tdd == null)
                {
                    IDrasarioLogger.LogWarning<GCU3Tags.TransformDispatcher>($"A TransformDispatcherData is null. You should refresh TransformDispatcher.");
                    continue;
                }
                // Switches the dispatched objects themselves, wherever they were moved to, not
                // this component.
                tdd.gameObject.SetActive(enable);
            }
        }

        private List<KeyValuePair<TransformDispatcherData, Transform>> GetDispatchInfo(Transform parentTransform)
        {
            List<KeyValuePair<TransformDispatcherData, Transform>> result = new();
            foreach (var tdd in _transformDispatcherData)
            {
                if (tdd == null)
                {
                    IDrasarioLogger.LogWarning<GCU3Tags.TransformDispatcher>($"A TransformDispatcherData is null. You should refresh TransformDispatcher.");
                    continue;
                }

                // Entries for which TryDispatch reports no target stay where they are.
                if (tdd.TryDispatch(parentTransform, out KeyValuePair<TransformDispatcherData, Transform> dispatchInfo))
                {
                    result.Add(dispatchInfo);
                }
            }

            return result;
        }
    }
}
