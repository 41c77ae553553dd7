/*
 * Applies paint and decal customization to a vehicle actor's object hierarchy. Both public methods
 * collect every MeshRenderer under a root, inactive ones included, into one static list.
 * Overlapping calls would therefore share and overwrite the same list.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Drasario.Common;
using Drasario.Graphics;
using UnityEngine;
using Logger = Drasario.Common.Logger;

namespace Drasario.Racing.Actor.VehicleActor
{
public static class VehicleActorCustomizationHelper
{
    #region Fields, properties

    /// <summary>
    /// Matches material names containing "car_", then later "os", an optional p or l, and "_". Case
    /// is ignored.
    /// </summary>
    private static readonly Regex BODY_MATERIAL_REGEX     = new Regex(".*car_.*os[pl]{0,1}_.*", RegexOptions.IgnoreCase);
    private static readonly int   TATOO_PROPERTY_ID       = Shader.PropertyToID("_TatooTex");
    private static List<MeshRenderer> _meshRenderers = new List<MeshRenderer>();

    #endregion

    #region Public methods
    public static void ChangeMeshColor(GameObject actorObject, VehicleActorPaintComposition paintComposition)
    {
        // A null composition leaves every renderer unchanged.
        if(paintComposition == null)
        {
            return;
        }
        
        _meshRenderers.Clear();
        
        actorObject.GetComponentsInChildren(true, _meshRenderers);

        // Every collected renderer is passed to the composition; the composition decides what each
        // one receives.
        for(int i = 0; i < _meshRenderers.Count; ++i)
        {
            paintComposition.Apply(_meshRenderers[i]);
        }
    }

    public static void ChangeDecalTexture(GameObject rootObject, int target, Texture decalTexture)
    {
        // Only target 0 (body) has a filter. Any other target leaves this null, and no renderer is
        // changed.
        Func<Renderer, bool> containsDecalMaterial = null;

        if(target == 0)
        {
            containsDecalMaterial = ContainsBodyDecalMaterial;
        }

        rootObject.GetComponentsInChildren(true, _meshRenderers);

        for(var i = 0; i < _meshRenderers.Count; ++i)
        {
            MeshRenderer meshRenderer = _meshRenderers[i];

            // A renderer qualifies only if at least one of its materials matches the body pattern.
            // Every material on it that has the tatoo property then gets the texture, including
            // materials that don't match.
            if(containsDecalMaterial != null && containsDecalMaterial(meshRenderer))
            {
                Material[] materials = meshRenderer.GetInstantiatedMaterials();
                for(var j = 0; j < materials.Length; j++)
                {
                    Material rendererMaterial = materials[j];
                    if(rendererMaterial.HasProperty(TATOO_PROPERTY_ID))
                    {
                        rendererMaterial.SetTexture(TATOO_PROPERTY_ID, decalTexture);
                    }
                }
            }
        }
    }
    #endregion

    #region Static methods

    /// <summary>
    /// Returns true at the first material whose name matches. Null materials are logged and
    /// skipped, so a renderer with only null materials returns false.
    /// </summary>
    private static bool ContainsBodyDecalMaterial(Renderer renderer)
    {
        foreach(Material material in renderer.GetInstantiatedMaterials())
        {
            if(material == null)
            {
                Logger.LogError("ActorHelper", "A shared material is here but null. This means an issue occured when merging the actor ! Renderer : " + renderer.name);
            }
            else if(BODY_MATERIAL_REGEX.IsMatch(material.name))
            {
                return true;
            }
        }

        return false;
    }

    #endregion
}
}
