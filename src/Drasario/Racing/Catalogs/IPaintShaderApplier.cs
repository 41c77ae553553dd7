using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Graphics;
using Drasario.Serialization;
using Drasario.Racing.Actor;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    /// <summary>
    /// Base class for the shaders, shaders herit in this class to apply the paints by vehicle rendering
    ///
    /// (A little dirty the way this class uses keyword to check renderer, but it allow different workflows from the artists.
    /// They just don't parse the material name and instantiate as they wish (by mesh whatever).
    /// This dirty system allow an artist to have a "chrome shader customized for a vehicle, named in prefab like his vehicle. (Fetch the parts from another pkg in the prefab, dont even need to edit the extremely big game pkgs is producer wants to make the modif, or any other one)
    ///
    /// </summary>
    public abstract class IPaintShaderApplier : IUnique
    {
        #region DTD

        [DtdSerializeField]
        UniqueId _uniqueId = UniqueId.NeedsRegistration;

        [DtdSerializeField]
        string _name = "Unnamed";

        /// <summary>
        /// To check if the material is concerned, the class will check a substring at the same level as the type name (NOT CASE SENSITIVE).
        ///
        /// Exemple :
        /// _shaderKeyword = Chrome.
        ///
        /// <Mesh name= "M5S1">  
        /// <Material name = ChromeRadiatorGrill/>
        /// </Mesh> 
        /// 
        /// This material would be concerned since it's key is "chrome" and "M5S1_ChromeRadiator" would not be concerned.
        ///
        /// NOT APPLIED BY GAME. IF YOU WANT TO APPLY SHADERS, USE AN IN CODE SWITCH FOR THIS TYPE OF THING.
        /// </summary>
        [DtdSerializeField]
        string _materialKeyword = "";

        #endregion

        public UniqueId UniqueId => _uniqueId;

        public override string ToString() => $"{_name} ({GetType().Name})";

        /// <summary>
        /// Applies only when a material of the renderer matches the keyword, and returns whether it
        /// did.
        /// </summary>
        public bool TryApply(MeshRenderer renderer, List<IPaintSettings> paintSettings)
        {
            if (CanApply(renderer))
            {
                Apply(renderer, paintSettings);
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Matches case-insensitively on a substring of each instantiated material name. A null
        /// material stops the check as a failure, even if a later one would match. An empty keyword
        /// matches any material.
        /// </summary>
        protected virtual bool CanApply(MeshRenderer renderer)
        {
            foreach (Material mat in GraphicsHelper.GetInstantiatedMaterials(renderer))
            {
                if(mat == null)
                {
                    IDrasarioLogger.LogError<RacingTags.Vehicle.Rendering>($"A shared material is null on renderer '{renderer.name}'. Resource might be broken or an issue occured when loading/processing the actor.");
                    return false;
                }
                if(mat.name.Contains(_materialKeyword, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Called only after CanApply has succeeded for this renderer.
        /// </summary>
        protected abstract void Apply(MeshRenderer renderer, List<IPaintSettings> paintSettings);
    }
}
