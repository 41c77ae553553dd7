using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common
{
    public static class TransformExtensions
    {
        /// <summary>
        /// Shared scratch stack to avoid allocations. This makes FindChildRecursively non-reentrant
        /// and only usable from one thread.
        /// </summary>
        static readonly Stack<Transform> _findChildStack = new Stack<Transform>(64);

		public static bool IsParentOf(this Transform transform, Transform childCandidate)
		{
			// Starts at the candidate itself, so a transform counts as a parent of itself.
			for (Transform p = childCandidate; p != null; p = p.parent)
			{
				if (p == transform)
				{
					return true;
				}
			}

			return false;
		}

        public static Transform FindParentRecursively(this Transform transform, string name, bool allowIncompleteName = false)
        {
            // An empty name returns the transform itself rather than an ancestor. The search
            // starts at the parent, so the transform's own name is never matched otherwise.
            if (name == string.Empty)
            {
                return transform;
            }
            for (Transform p = transform.parent; p != null; p = p.parent)
            {
                string transName = p.name;
                if (transName == name || (allowIncompleteName && transName.Contains(name)))
                {
                    return p;
                }
            }
            return null;
        }

        public static Transform FindChild(this Transform transform, string name, bool allowIncompleteName = false)
        {
            if (!allowIncompleteName)
            {
                // The exact search uses Transform.Find, which accepts a path with '/', unlike the
                // partial-name loop.
                return transform.Find(name);
            }
            foreach (Transform child in transform)
            {
                if (child.name.Contains(name))
                {
                    return child;
                }
            }

            return null;
        }

        public static Transform FindChildRecursively(this Transform transform, string name, bool allowIncompleteName = false)
        {
            var thisObject = transform;
            // Transform.Find works on direct children or paths, so the fast path is only used for
            // plain exact names.
            var useSimpleSearch = (!allowIncompleteName && !string.IsNullOrEmpty(name) && name.IndexOf('/') < 0);

            var fifo = _findChildStack;
            fifo.Clear();

            fifo.Push(thisObject);
            while (fifo.Count > 0)
            {
                // The stack makes the search depth-first, visiting the last-pushed child first, so
                // a nearer match deeper on another branch can win.
                var current = fifo.Pop();

                // in most cases the hierarchy being searched is shallow
                // so a simple search that can be much much faster is going to
                // be more efficient (certainly less garbage allocated)
                if (useSimpleSearch)
                {
                    // Find only checks the direct children of current, so each popped node still
                    // needs its children pushed below.
                    var next = current.Find(name);
                    if (next != null)
                    {
                        // Clears the stack before returning so it holds no references to scene
                        // objects.
                        fifo.Clear();
                        return next;
                    }
                }

                {
                    var count = current.childCount;
                    for (int i = 0; i < count; ++i)
                    {
                        var child = current.GetChild(i);
                        if (!useSimpleSearch)
                        {
                            string childName = child.name;
                            if (childName == name || (allowIncompleteName && childName.Contains(name)))
                            {
                                fifo.Clear();
                                return child;
                            }
                        }

                        fifo.Push(child);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Find immediate children.
        /// </summary>
        public static void FindChildren(this Transform transform, string name, ref List<Transform> foundChildren, bool allowIncompleteName = false)
        {
            foreach (Transform child in transform)
            {
                if (child.name == name || (allowIncompleteName && child.name.Contains(name)))
                {
                    foundChildren.Add(child);
                }
            }
        }

        [System.Obsolete("This method allocates internally, use the one with a ref List as argument.")]
        public static Transform[] FindChildrenRecursively(this Transform transform, string name, bool allowIncompleteName = false)
        {
            var foundChildren = new List<Transform>();
            FindChildrenRecursively(transform, name, ref foundChildren, allowIncompleteName);
            return foundChildren.ToArray();
        }

        /// <summary>
        /// Find children recursively.
        /// </summary>
        public static void FindChildrenRecursively(this Transform transform, string name, ref List<Transform> foundChildren, bool allowIncompleteName = false)
        {
            var thisObject = transform;
            // Allocates a new stack on each call, unlike FindChildRecursively. That keeps this
            // method reentrant.
            var fifo = new Stack<Transform>();
            fifo.Push(thisObject);

            while (fifo.Count > 0)
            {
                var next = fifo.Pop();
                foreach (Transform child in next)
                {
                    // Collects every match below the transform, at any depth, without clearing the
                    // list first.
                    if (child.name == name || (allowIncompleteName && child.name.Contains(name)))
                    {
                        foundChildren.Add(child);
                    }

                    fifo.Push(child);
                }
            }
        }

        /// <summary>
        /// Destroy all transform children recursively immediately.
        /// </summary>
        /// <param name="transform"></param>
        public static void DestroyChildren(this Transform transform)
        {
            // Always takes index 0 because DestroyImmediate detaches the child and shifts the
            // rest. Destroying a child also destroys its subtree.
            while (transform.childCount > 0)
            {
                var child = transform.GetChild(0);
                Object.DestroyImmediate(child.gameObject);
            }
        }

        /// <summary>
        /// Get the childrens' components exclusively, meaning it will only query the
        /// components of the immediate children and not its own.
        /// </summary>
        public static T GetComponentInChildrenExclusively<T>(this Transform transform) where T : Component
        {
            var thisObject = transform;
            var childCount = thisObject.childCount;
            for (int i = 0; i < childCount; ++i)
            {
                var child = thisObject.GetChild(i);
                // Searches each child's whole subtree, including the child itself, in child order;
                // only the transform itself is excluded.
                var comp = child.GetComponentInChildren<T>();

                if (comp != null)
                {
                    return comp;
                }
            }
            return null;
        }

        /// <summary>
        /// Get the childrens' components exclusively, meaning it will only query the
        /// components of the immediate children and not its own.
        /// </summary>
        public static void GetComponentsInChildrenExclusively<T>(this Transform transform, ref List<T> components) where T : Component
        {
            var thisObject = transform;
            var childCount = thisObject.childCount;
            for (int i = 0; i < childCount; ++i)
            {
                var child = thisObject.GetChild(i);
                var comps = child.GetComponentsInChildren<T>();
                components.AddRange(comps);
            }
        }

        public static void Set(this Transform transform, Transform otherTransform)
        {
            transform.position = otherTransform.position;
            transform.rotation = otherTransform.rotation;
        }

        public static void SetLocalMatrix(this Transform transform, Matrix4x4 matrix)
        {
            transform.localPosition = matrix.GetPosition();
            transform.localRotation = matrix.GetRotation();
            transform.localScale = matrix.GetScale();
        }

        public static Matrix4x4 GetLocalMatrix(this Transform transform)
        {
            return Matrix4x4.TRS(transform.localPosition, transform.localRotation, transform.localScale);
        }

        public static Vector3 GetLocalPoint(this Transform transform, Vector3 point)
        {
            return transform.InverseTransformPoint(point);
        }

        public static Vector3 GetLocalVector(this Transform transform, Vector3 vector)
        {
            return transform.InverseTransformDirection(vector);
        }

        public static Bounds GetLocalBounds(this Transform transform, Bounds bounds)
        {
            var localCenter = transform.GetLocalPoint(bounds.center);
            // Each corner goes through InverseTransformPoint, so rotation and scale are both
            // applied, and the local bounds enclose all eight corners.
            var localBounds = new Bounds(localCenter, Vector3.zero);
            for (int i = 0; i < 8; ++i)
            {
                var corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                localBounds.Encapsulate(transform.GetLocalPoint(corner));
            }
            return localBounds;
        }

        public static Vector3 GetPoint(this Transform transform, Vector3 localVector)
        {
            return transform.TransformPoint(localVector);
        }

        public static Vector3 GetVector(this Transform transform, Vector3 localVector)
        {
            return transform.TransformDirection(localVector);
        }

        /// <summary>
        /// Returns the transform which is closest to the callee transform.
        /// </summary>
        /// <returns>The closest transform.</returns>
        public static Transform GetClosestTransform(this Transform transform, Transform[] candidateTransforms)
        {
            // A single candidate is returned even if null, without a distance check; an empty
            // array returns null.
            if (candidateTransforms.Length == 1)
            {
                return candidateTransforms[0];
            }

            float minDist = float.MaxValue;
            int chosenTransformIndex = -1;

            for (int t = 0, length = candidateTransforms.Length; t < length; t++)
            {
                float dist = Vector3Extensions.SqrDistance(candidateTransforms[t].position, transform.position);
                if (dist < minDist)
                {
                    minDist = dist;
                    chosenTransformIndex = t;
                }
            }

            // Stays -1 only for an empty array, or when no distance is less than float.MaxValue,
            // such as NaN positions.
            if (chosenTransformIndex != -1)
            {
                return candidateTransforms[chosenTransformIndex];
            }

            return null;
        }

        /// <summary>
        /// This is a customized version of the regular GetComponentInParent to be able to
        /// retrieve components on non-active game objects in the hierachy.
        /// </summary>
        /// <returns>The closest parent component.</returns>
        public static t_type GetComponentInParent<t_type>(this Transform transform, bool includeInactive) where t_type : Component
        {
            // includeInactive is ignored; inactive objects are always included. The first entry is
            // the nearest, starting with this transform.
            var comps = transform.GetComponentsInParent<t_type>(true);
            if (comps.Length > 0)
            {
                return comps[0];
            }
            return null;
        }

        /// <summary>
        /// This is a customized version of the regular GetComponentsInChildren to be able to
        /// retrieve components on non-active game objects in the hierachy.
        /// </summary>
        /// <returns>The child component.</returns>
        public static t_type GetComponentInChildren<t_type>(this Transform transform, bool includeInactive) where t_type : Component
        {
            // Calls Unity's two-argument overload with inactive objects always included; the flag
            // passed in is ignored.
            return transform.GetComponentInChildren<t_type>(true);
        }

        /// <summary>
        /// This is a customized version of the regular generic GetComponentInChildren
        /// to be able to retrieve components on non-active game objects in the hierachy.
        /// </summary>
        /// <returns>The child component.</returns>
        public static T GetComponentInChildren<T>(this Transform transform) where T : Component
        {
            return transform.GetComponentInChildren<T>(true);
        }
    }
}
