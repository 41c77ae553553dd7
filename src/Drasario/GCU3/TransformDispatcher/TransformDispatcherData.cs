/*
 * Finds a transform for this component by searching beneath a given parent, using a
 * slash-separated path stored on the component. TryDispatch splits the path into a target name
 * (the last segment) and ancestor names (the earlier segments). It then runs a depth-first search
 * for a descendant with the target name whose ancestor chain contains every ancestor name. On
 * success it returns this component paired with the transform it found. The offsets and additional
 * data are only exposed as properties here.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace Drasario.GCU3.TransformDispatcher
{
    public sealed class TransformDispatcherData : MonoBehaviour
    {
        /// <summary>
        /// A path such as "Body/Arm/Hand" matches a transform named "Hand" only if "Body" and "Arm"
        /// each appear somewhere among its ancestors. They can appear in any order and need not be
        /// adjacent. An empty path makes TryDispatch return false at once.
        /// </summary>
        [SerializeField] private string _parentTransformName = string.Empty;
        [SerializeField] private Vector3 _positionOffset = Vector3.zero;
        [SerializeField] private Vector3 _rotationOffset = Vector3.zero;
        [SerializeField] private List<IAdditionalTransformDispatcherData> _additionalData;

        public Vector3 PositionOffset => _positionOffset;
        public Vector3 RotationOffset => _rotationOffset;

        public List<IAdditionalTransformDispatcherData> AdditionalData => _additionalData;

        /// <summary>
        /// Returns false and a default pair when the path is empty, when its last segment is empty,
        /// or when no descendant matches. The search starts at the children of parentTransform, so
        /// parentTransform itself can never be the result.
        /// </summary>
        public bool TryDispatch(Transform parentTransform,
            out KeyValuePair<TransformDispatcherData, Transform> troncation)
        {
            troncation = default;
            if (string.IsNullOrEmpty(_parentTransformName))
            {
                return false;
            }

            ExtractTransformNameAndSubNames(out var transformName, out var subNames);

            // A path ending in a slash, such as "Body/", splits into ["Body", ""] and leaves an
            // empty target name, which is logged here.
            if (string.IsNullOrEmpty(transformName))
            {
                Drasario.Common.IDrasarioLogger.LogError<GCU3Tags.TransformDispatcher>("This shouldn't be empty");
                return false;
            }

            var isLaunched = TryFindTransformRecursively(parentTransform, transformName, subNames, out var t);
            if (!isLaunched)
            {
                return false;
            }

            troncation = new KeyValuePair<TransformDispatcherData, Transform>(this, t);
            return true;
        }

        /// <summary>
        /// For a non-empty path, Split returns at least one element. "Body/Arm/Hand" yields the
        /// name "Hand" and the sub names ["Body", "Arm"]. A path with a single segment leaves the
        /// sub names null.
        /// </summary>
        private void ExtractTransformNameAndSubNames(out string parentTransformName, out string[] parentTransformSubNames)
        {
            var splittedPath = _parentTransformName.Split('/');
            parentTransformName = string.Empty;
            parentTransformSubNames = null;
            var splittedLength = splittedPath.Length;
            if (splittedLength == 0)
            {
                return;
            }

            parentTransformName = splittedPath[splittedLength - 1];
            if (splittedLength <= 1)
            {
                return;
            }

            parentTransformSubNames = new string[splittedLength - 1];
            for (int i = 0; i < splittedLength - 1; i++)
            {
                parentTransformSubNames[i] = splittedPath[i];
            }
        }

        /// <summary>
        /// Pre-order traversal: each child is tested before its own subtree, and siblings are
        /// visited in child-index order. The first transform that passes in this order is returned,
        /// and the recursion depth follows the depth of the hierarchy.
        /// </summary>
        private bool TryFindTransformRecursively(Transform root, string parentTransformName,
            string[] parentSubNames, out Transform foundTransform)
        {
            foundTransform = null;
            var childCount = root.childCount;
            for (int i = 0; i < childCount; i++)
            {
                var child = root.GetChild(i);
                // When a name matches but an ancestor check fails, the search goes on with the
                // child's descendants and later matches elsewhere in the tree.
                if (child.name == parentTransformName)
                {
                    bool areSubNamesFound = true;
                    // We need to check if every given sub names in all parents (no direct dependency)
                    if (parentSubNames?.Length > 0)
                    {
                        foreach (var subName in parentSubNames)
                        {
                            // The ancestor check begins at the candidate itself and climbs past
                            // the search root. A sub name can therefore be satisfied by the
                            // candidate's own name or by a transform above parentTransform.
                            bool isFound = FindTransformNameInParents(child, subName);
                            if (!isFound)
                            {
                                areSubNamesFound = false;
                                break;
                            }
                        }
                    }

                    if (areSubNamesFound)
                    {
                        foundTransform = child;
                        return true;
                    }
                }

                var result = TryFindTransformRecursively(child, parentTransformName, parentSubNames, out foundTransform);
                if (result)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Climbs from the given transform through each parent until it reaches the top of the
        /// hierarchy, where parent is null. It returns true at the first name that matches exactly.
        /// </summary>
        private bool FindTransformNameInParents(Transform transform, string name)
        {
            var currentTransform = transform;
            while (currentTransform != null)
            {
                if (currentTransform.name == name)
                {
                    return true;
                }

                currentTransform = currentTransform.parent;
            }

            return false;
        }
    }
}
