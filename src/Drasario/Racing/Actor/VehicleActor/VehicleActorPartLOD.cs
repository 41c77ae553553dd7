/*
 * Tracks one LOD of one part: the asset address it should show, one previous address awaiting
 * release, and the GameObjects created from the loaded asset. SetPartAssetId registers the new
 * address with the shared resources handler and defers release of the old one. InstantiateGraphics
 * later performs that release, destroys the previous instances and rebuilds them from the loaded
 * asset through VehicleActorPartHelper. Along the way it can copy the parent LOD's materials onto
 * the new renderers. If the handler returns nothing for the address, InstantiateGraphics clears
 * the old instances and returns false.
 */
using System.Collections.Generic;

using UnityEngine;

using Drasario.Common;
using Drasario.Racing.Catalogs;


namespace Drasario.Racing.Actor.VehicleActor
{
    public class VehicleActorPartLOD : IDeletable
    {
        #region Fields
        private VehicleActorPartsResourcesHandler _resourcesHandler;

        /// <summary>
        /// Holds the replaced address until the next InstantiateGraphics, so the old asset is
        /// released only when new graphics are built.
        /// </summary>
        private string _assetIdWaitingForRelease;
        #endregion

        #region public Properties

        public List<GameObject> GraphicInstances { get { return _graphicInstances; } }

        private List<GameObject> _graphicInstances = new List<GameObject>();
        /// <summary>
        /// Starts empty, so a first SetPartAssetId with an address reports a change but queues
        /// nothing for release.
        /// </summary>
        private string _assetId = string.Empty;

        #endregion
        
        public VehicleActorPartLOD(VehicleActorPartsResourcesHandler partsResourceHandler)
        {
            _resourcesHandler = partsResourceHandler;
        }
        
        /// <summary>
        /// Only forgets the instances; it does not destroy them.
        /// </summary>
        public void Delete()
        {
            _resourcesHandler = null;
            _graphicInstances.Clear();
        }

        /// <summary>
        /// unfortunate alternative to the fact that meshRenderer.enabled is crashing if one of the instantiated objects is destoyed, whatever destroyed means
        /// look at UpdateGraphics, and RemoveNullGRaphics
        /// </summary>
        public void SetVisible(bool visible)
        {
            for (int i = 0; i < _graphicInstances.Count; i++)
            {
                _graphicInstances[i].SetActive(visible);
            }
        }

        /// <summary>
        /// Example: with "a" stored, passing "b" queues "a", registers "b" and returns true;
        /// passing "b" again returns false but registers "b" again; passing null queues "b" and
        /// registers nothing.
        /// </summary>
        public bool SetPartAssetId(string assetId)
        {
            bool changed = (assetId != _assetId);
            if (!string.IsNullOrEmpty(_assetId) && changed)
            {
                _assetIdWaitingForRelease = _assetId;
            }
            _assetId = assetId;

            if (!string.IsNullOrEmpty(_assetId))
            {
                _resourcesHandler.AddPartAssetToLoad(_assetId);
            }

            return changed;
        }

        public bool InstantiateGraphics(Transform rootTransform, VehicleActorPartLOD parentPartLOD, VehicleActorPartGraphics askingPartGraphics, PartGraphicsUpdateCoroutineContext context)
        {
            if (_assetIdWaitingForRelease != null)
            {
                _resourcesHandler.RemovePartAssetToLoad(_assetIdWaitingForRelease);
                _assetIdWaitingForRelease = null;
            }

            // Previous instances are destroyed immediately so the rebuilt graphics never coexist
            // with the old ones under the same parents.
            GraphicInstances.ForEach(resourceInstance => UnityEngine.MonoBehaviour.DestroyImmediate(resourceInstance));
            GraphicInstances.Clear();

            GameObject sourceAsset = _resourcesHandler.GetLoadedPart(_assetId);

            if (sourceAsset != null)
            {
                // The parent's LOD has already been rebuilt in this UpdateGraphics pass, because
                // each node instantiates its own LODs before its sub-parts.
                Material[] inheritedMaterials = GetInheritedMaterials(askingPartGraphics.SubPartSlot, parentPartLOD);

                List<GameObject> instanciatedObject = null;
                string warningMsg = string.Empty;
                // The method still returns true when dispatch fails, as long as a source asset was
                // found.
                if (VehicleActorPartHelper.DispatchGraphicsFromAsset(sourceAsset, rootTransform, askingPartGraphics.GraphicParenting, ref warningMsg, out instanciatedObject))
                {
                    int count = instanciatedObject.Count;
                    for (int i = 0; i < count; i++)
                    {
                        TryApplyInheritedMaterials(instanciatedObject[i], inheritedMaterials);
                    }
                    
                    GraphicInstances.AddRange(instanciatedObject);
                    // The context receives every current instance of this LOD, not only the newly
                    // created ones.
                    context.UpdatedGraphicInstances.AddRange(GraphicInstances);
                    
                    if (warningMsg.Length > 0)
                    {
                        context.WarningMessage.AppendLine(warningMsg);
                        warningMsg = string.Empty;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the shared materials of the parent LOD's first instance only when the slot
        /// inherits materials; otherwise null, which makes TryApplyInheritedMaterials do nothing.
        /// </summary>
        private Material[] GetInheritedMaterials(VehiclePartTypeSubPartSlot partTypeSubPartSlot, VehicleActorPartLOD parentPartLOD)
        {
            if (partTypeSubPartSlot != null && partTypeSubPartSlot.InheritMaterial && parentPartLOD != null && parentPartLOD.GraphicInstances.Count > 0)
            {
                GameObject parentGraphicInstance = parentPartLOD.GraphicInstances[0]; //slecting arbitrarily the first one. Would make sense if paretent lod has only one grpahics instance.
                Renderer renderer = parentGraphicInstance.GetComponent<Renderer>();

                if (renderer != null)
                {
                    return renderer.sharedMaterials;
                }
            }

            return null;
        }

        /// <summary>
        /// Instances come from renderer GameObjects collected by the helper, so
        /// GetComponent&lt;Renderer&gt; finds a renderer on them.
        /// </summary>
        private bool TryApplyInheritedMaterials(GameObject resourceInstance, Material[] materialsToInherit)
        {
            if (materialsToInherit != null && resourceInstance != null)
            {

                resourceInstance.GetComponent<Renderer>().sharedMaterials = materialsToInherit;
                return true;
            }

            return false;
        }
    }
}
