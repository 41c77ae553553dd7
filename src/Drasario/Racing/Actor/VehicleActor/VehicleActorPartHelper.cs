/*
 * Copies the graphics of a loaded part prefab into a vehicle's transform hierarchy, following a
 * list of parenting rules. For each rule, DispatchGraphicsFromAsset finds the target hotspot under
 * the root and gathers the prefab nodes whose name contains the rule's bundle root name. Each
 * gathered node is then replicated: a renderer-less node whose name already exists under the
 * target is merged into that node by recursion, and anything else is instantiated under the
 * current parent. A local matrix carries the transforms of skipped or merged levels down to each
 * instance. The two static collections are scratch buffers shared by every call and cleared around
 * each use.
 */
using System.Collections.Generic;

using UnityEngine;

using Drasario.Common;
using Drasario.Racing.Catalogs;

namespace Drasario.Racing.Actor.VehicleActor
{
    public static class VehicleActorPartHelper
    {
        /// <summary>
        /// Scratch set of matched prefab nodes, refilled by PopulateWithGraphicsRootFromBundle for
        /// each rule.
        /// </summary>
        private static HashSet<Transform> _subMeshTransformsInBundle = new HashSet<Transform>();
        /// <summary>
        /// Scratch list for collecting renderers of one instance; cleared before each fill.
        /// </summary>
        private static List<Renderer> _renderers = new List<Renderer>();

        /// <summary>
        /// Returns false only when the asset is not a GameObject, leaving instanciatedObjects null.
        /// A rule whose hotspot or bundle node is missing is skipped, and its message is written
        /// into warningMsg, replacing any earlier one from this call.
        /// </summary>
        public static bool DispatchGraphicsFromAsset(UnityEngine.Object sourceAsset, Transform rootTransform, VehiclePartTypeParenting partParenting, ref string warningMsg, out List<GameObject> instanciatedObjects)
        {
            instanciatedObjects = null;

            if (sourceAsset != null && sourceAsset is GameObject)
            {
                instanciatedObjects = new List<GameObject>();
                Transform parentTransform = null;
            
                Transform bundleRootNode = ((GameObject)sourceAsset).transform;
                List<VehiclePartTypeParentingRule> rules = partParenting.ParentingRules;

                int rulesCount = rules.Count;

                for (int i = 0; i < rulesCount; i++)
                {
                    VehiclePartTypeParentingRule rule = rules[i];

                    // An empty hotspot name attaches the graphics directly under the root
                    // transform.
                    if (rule.ParentHotspotName == string.Empty) {
                        parentTransform = rootTransform;
                    }
                    else 	{
                        parentTransform = rootTransform.FindChildRecursively(rule.ParentHotspotName, true);
                    }

                    if (parentTransform == null) {
                        warningMsg = "Could not find transform named " + rule.ParentHotspotName + " in car bundle hierarchy ! Ignoring rule. Bundle : " + sourceAsset.name;
                        continue;
                    }

                    // Fills the shared set; a false result means no prefab node matched the rule's
                    // name.
                    if (PopulateWithGraphicsRootFromBundle(rule, bundleRootNode, ref _subMeshTransformsInBundle))
                    {
                        foreach (Transform subMeshTransformInBundle in _subMeshTransformsInBundle)
                        {
                            InstantiateFromBundledTransform(subMeshTransformInBundle, parentTransform, ref instanciatedObjects);
                        }
                        // Cleared after use so the next rule starts from an empty set.
                        _subMeshTransformsInBundle.Clear();
                    }
                    else {
                        warningMsg = "Transform named " + rule.BundleRootTransformName + " has not been found in that part's bundle ! Ignoring rule. Bundle : " + sourceAsset.name;
                        continue;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// A node whose only child has a name starting with RES is treated as a wrapper: the
        /// child's own children are replicated directly, and the wrapper's and child's local
        /// matrices are multiplied into a compensating matrix so the results keep the placement the
        /// two skipped levels gave them.
        /// </summary>
        private static void InstantiateFromBundledTransform(Transform bundledTransform, Transform hierarchyParentTransform, ref List<GameObject> instanciatedObjects)
        {
            if (bundledTransform.childCount == 1)
            {
                Transform child = bundledTransform.GetChild(0);
                if (child.name.StartsWith("RES"))
                {
                    Matrix4x4 compensatingLocalMatrix = bundledTransform.GetLocalMatrix() * child.GetLocalMatrix();

                    foreach (Transform grandChild in child)
                    {
                        ReplicateHierarchy(grandChild, hierarchyParentTransform, ref instanciatedObjects, compensatingLocalMatrix);
                    }
                    return;
                }
            }
            ReplicateHierarchy(bundledTransform, hierarchyParentTransform, ref instanciatedObjects);
        }

        /// <summary>
        /// If the target parent already has a same-named child and the prefab node has no renderer,
        /// the node is merged: it descends with the matrix still to apply after that existing node.
        /// If both local matrices are equal, that product is the identity and children keep their
        /// prefab placement. Otherwise a copy is instantiated.
        /// </summary>
        private static void ReplicateHierarchy(Transform bundledTransform, Transform hierarchyParentTransform, ref List<GameObject> instanciatedObjects, Matrix4x4? compensatingLocalMatrix = null)
        {
            Transform hierarchyTransform = hierarchyParentTransform.Find(bundledTransform.name);

            bool hasRenderer = bundledTransform.GetComponent<Renderer>() != null;

            if (hierarchyTransform != null && !hasRenderer)
            {
                //recursive case
                Matrix4x4 localTransformationMatrix = hierarchyTransform.GetLocalMatrix().inverse * bundledTransform.GetLocalMatrix();

                if (compensatingLocalMatrix != null)
                {
                    localTransformationMatrix = hierarchyTransform.GetLocalMatrix().inverse * compensatingLocalMatrix.Value * bundledTransform.GetLocalMatrix();
                }
                foreach (Transform childTransform in bundledTransform)
                {
                    ReplicateHierarchy(childTransform, hierarchyTransform, ref instanciatedObjects, localTransformationMatrix);
                }
            }
            else {
                //terminal recursion case
                GameObject instance = MonoBehaviour.Instantiate(bundledTransform.gameObject);
                instance.name = bundledTransform.gameObject.name;
                instance.SetLayerRecursively(hierarchyParentTransform.gameObject.layer);

                // Passing false keeps the prefab's local values, so the copy sits relative to its
                // new parent as it did in the prefab.
                instance.transform.SetParent(hierarchyParentTransform, false);

                if (compensatingLocalMatrix != null) {
                    // The accumulated matrix is applied before the instance's own local matrix,
                    // restoring the transforms of merged or skipped ancestors.
                    instance.transform.SetLocalMatrix(compensatingLocalMatrix.Value * instance.transform.GetLocalMatrix());
                }

                _renderers.Clear();
                // Inactive renderers are included; the GameObject of every renderer in the copy is
                // recorded, not the copy's root, so callers receive objects that carry a Renderer.
                instance.GetComponentsInChildren<Renderer>(true, _renderers);
                foreach (Renderer renderer in _renderers)
                {
                    instanciatedObjects.Add(renderer.gameObject);
                }
            }
        }

        /// <summary>
        /// An empty bundle root name selects the whole prefab root; the result reports whether
        /// anything was selected.
        /// </summary>
        private static bool PopulateWithGraphicsRootFromBundle(VehiclePartTypeParentingRule rule, Transform bundleRootTransform, ref HashSet<Transform> graphicsRoots)
        {
            graphicsRoots.Clear();

            if (rule.BundleRootTransformName == string.Empty)
            {
                graphicsRoots.Add(bundleRootTransform);
            }
            else
            {
                PopulateWithGraphicsRecursivelyFromBundle(rule, bundleRootTransform, ref graphicsRoots);
            }

            return graphicsRoots.Count > 0;
        }

        private static void PopulateWithGraphicsRecursivelyFromBundle(VehiclePartTypeParentingRule rule, Transform bundleTransform,  ref HashSet<Transform> graphicsRoots)
        {

            // Matching is by substring, and descent stops at a matching node, so matches nested
            // below it are not added, while matches in separate branches all are.
            if (bundleTransform.name.Contains(rule.BundleRootTransformName))
            {
                graphicsRoots.Add(bundleTransform);
                return;
            }

            foreach (Transform bundleChildTransform in bundleTransform)
            {
                PopulateWithGraphicsRecursivelyFromBundle(rule, bundleChildTransform, ref graphicsRoots);
            }
        }
    }
}
