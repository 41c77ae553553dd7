/*
 * Keeps links between pairs of WireNode transforms in step with wires held by the sibling
 * GCU3WireRenderer. AddLink and RemoveLink create or drop a renderer wire together with its link,
 * which stores the id the renderer returned. UpdateWires re-derives wire endpoints from the linked
 * transforms, drops links with destroyed ends and refreshes the renderer.
 * GenerateNetworkFromSpawnedPrefabsContainer adds links in bulk.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Graphics
{
    [RequireComponent(typeof(GCU3WireRenderer))]
    public class WireNetWork : MonoBehaviour
    {
        /// <summary>
        /// When set, every UpdateWires call overwrites each live wire's material id and redraws its
        /// hanging factor at random from the current bounds.
        /// </summary>
        [SerializeField]
        private bool _overrideAllWires;

        [SerializeField]
        private int _materialId;

        [SerializeField]
        private float _hangingFactorMin = 0.1f;

        [SerializeField]
        private float _hangingFactorMax = 0.2f;

        [SerializeField]
        private GameObject _spawnedPrefabsContainer;

        [SerializeField]
        private List<WireLink> _links = new List<WireLink>();

        public bool OverrideAllWires => _overrideAllWires;

        public GameObject SpawnedPrefabsContainer => _spawnedPrefabsContainer;

        public float HangingFactorMin => _hangingFactorMin;

        public float HangingFactorMax => _hangingFactorMax;

        public List<WireLink> Links => _links;

        /// <summary>
        /// Stores the bounds in order whatever order they arrive in, e.g. (0.3, 0.1) gives min 0.1
        /// and max 0.3, so Lerp interpolates from the smaller bound upward.
        /// </summary>
        public void SetHangingFactorRange(float hangingMin, float hangingMax)
        {
            _hangingFactorMin = Mathf.Min(hangingMin, hangingMax);
            _hangingFactorMax = Mathf.Max(hangingMin, hangingMax);
        }

        public void AddLink(WireNode startNode, WireNode endNode)
        {
            GCU3WireRenderer wireRenderer = gameObject.GetComponent<GCU3WireRenderer>();
            if (wireRenderer == null)
            {
                Debug.LogError("No GCU3WireRenderer found ! ");
                return;
            }

            //Retrieving node offsets
            Vector3 startPosition = startNode.transform.position + startNode.transform.forward * startNode.Offset;
            // The start point sits Offset units ahead of the start node along its forward axis and
            // the end point Offset units behind the end node; UpdateWires reapplies these
            // formulas.
            Vector3 endPosition = endNode.transform.position - endNode.transform.forward * endNode.Offset;

            //Adding undefined rope with those nodes
            GCU3WireRenderer.Wire newWire = new GCU3WireRenderer.Wire(startPosition, endPosition, _materialId, Mathf.Lerp(_hangingFactorMin, _hangingFactorMax, UnityEngine.Random.value));
            // The hanging factor is random between the bounds, e.g. min 0.1, max 0.2 and
            // Random.value 0.5 give 0.15; the returned id is kept on the link for later removal.
            int linkID = wireRenderer.AddWire(newWire);

            WireLink link = new WireLink
            {
                a = startNode.transform,
                b = endNode.transform,
                wireUniqueId = linkID,
                offsetA = startNode.Offset,
                offsetB = endNode.Offset
            };
            _links.Add(link);
        }

        public void RemoveLink(int linkIndex)
        {
            GCU3WireRenderer wireRenderer = gameObject.GetComponent<GCU3WireRenderer>();
            if (wireRenderer == null)
            {
                Debug.LogError("No GCU3WireRenderer found ! ");
                return;
            }
            // The id is read before RemoveAt, which shifts later links down; an index outside the
            // list throws before either side is touched.
            wireRenderer.RemoveWire(_links[linkIndex].wireUniqueId);
            _links.RemoveAt(linkIndex);
        }

        public void UpdateWires()
        {
            GCU3WireRenderer wireRenderer = gameObject.GetComponent<GCU3WireRenderer>();
            if (wireRenderer == null)
            {
                Debug.LogError("No GCU3WireRenderer found ! ");
                return;
            }

            // Dead links are only collected here, because removing them inside the loop would
            // shift indices; link i is matched to the renderer wire at the same index i, not by
            // wireUniqueId.
            int linkCount = _links.Count;
            List<int> indexToDelete = new List<int>();
            for (int i = 0; i < linkCount; i++)
            {
                GCU3WireRenderer.Wire wire = wireRenderer.Wires[i];
                WireLink link = _links[i];
                // A link with either end destroyed is queued for removal and its wire left as is.
                if (!IsTransformAlive(link.a) || !IsTransformAlive(link.b))
                {
                    indexToDelete.Add(i);
                    continue;
                }
                // Endpoints use the offsets captured when the link was made, so later edits to a
                // node's Offset field do not move existing wires.
                wire.start = link.a.position + link.offsetA * link.a.forward;
                wire.end = link.b.position - link.offsetB * link.b.forward;
                if (_overrideAllWires) //If activated, this will override ALL material and hanging properties of the rope
                {
                    wire.hangingFactor = Mathf.Lerp(_hangingFactorMin, _hangingFactorMax, UnityEngine.Random.value);
                    wire.materialId = _materialId;
                }
                wireRenderer.Wires[i] = wire;
            }

            if (indexToDelete.Count > 0)
            {
                indexToDelete.Sort();// Sort ascending

                linkCount = indexToDelete.Count;
                // Removing from the highest index down keeps the lower queued indices valid; with
                // 1 and 3 queued, removing 1 first would shift link 3 to 2.
                for (int i = linkCount - 1; i >= 0; i--)
                {
                    int idToRemove = indexToDelete[i];
                    wireRenderer.RemoveWire(_links[idToRemove].wireUniqueId);
                    _links.RemoveAt(idToRemove);
                }
            }

            wireRenderer.RefreshWires();
        }

        /// <summary>
        /// Unity's overloaded null comparison treats destroyed objects as null, so a destroyed
        /// transform counts as not alive.
        /// </summary>
        private static bool IsTransformAlive(Transform t)
        {
            return t != null && t.gameObject != null;
        }

        public void GenerateNetworkFromSpawnedPrefabsContainer()
        {

            GameObject prefabContainer = _spawnedPrefabsContainer;
            if (FindValidChildrenWithUniformComponentCount<WireNode>(prefabContainer, out var validChildren, out var componentGroups, out int commonCount))
            {


                int childCount = validChildren.Count;

                // link every consecutive child
                if (validChildren.Count > 1)
                {

                    // Children are chained in transform order, node j of child i linking to node j
                    // of child i+1; three children with two nodes each give four links.
                    for (int i = 0; i < childCount - 1; i++)
                    {
                        var nodesA = componentGroups[i];
                        var nodesB = componentGroups[i + 1];

                        for (int j = 0; j < commonCount; j++)
                        {
                            var a = nodesA[j];
                            var b = nodesB[j];
                            // Direction is ignored, so rerunning generation or a reversed existing
                            // link adds no duplicate.
                            if (!LinkExists(a, b))
                            {
                                AddLink(a, b);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans only direct children of parent, keeping each with at least one T on itself or a
        /// descendant, inactive ones included. Returns false at the first count differing from the
        /// first valid child's, leaving the out lists partly filled, and also when no child
        /// qualifies, with commonCountB left at -1.
        /// </summary>
        public bool FindValidChildrenWithUniformComponentCount<T>(
            GameObject parent,
            out List<Transform> validChildrenA,
            out List<T[]> componentGroupsB,
            out int commonCountB) where T : Component
        {
            validChildrenA = new List<Transform>();
            componentGroupsB = new List<T[]>();
            commonCountB = -1;

            foreach (Transform child in parent.transform)
            {
                T[] components = child.GetComponentsInChildren<T>(true);

                if (components.Length == 0)
                    continue;

                // Found one valid child
                validChildrenA.Add(child);
                componentGroupsB.Add(components);

                if (commonCountB == -1)
                {
                    // first valid child defines the expected count
                    commonCountB = components.Length;
                }
                else if (components.Length != commonCountB)
                {
                    // inconsistent count -> fail immediately
                    return false;
                }
            }

            // Success only if at least one valid child was found
            return validChildrenA.Count > 0;
        }


        public bool LinkExists(WireNode a, WireNode b)
        {
            foreach (var link in _links)
            {
                // Check both possible transform orderings
                if ((link.a == a.transform && link.b == b.transform) ||
                    (link.a == b.transform && link.b == a.transform))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
