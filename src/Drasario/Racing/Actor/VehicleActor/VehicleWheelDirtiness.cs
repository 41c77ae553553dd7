/*
 * Tracks which ground each wheel is on and blends the vehicle's wheel materials toward the dirt
 * textures of the most common ground. The constructor collects the wheel materials with their
 * original main and bump textures and creates one WheelDirtiness per wheel. It re-collects the
 * materials whenever the rendering module raises GraphicsUpdatedEvent. Each Update picks the
 * majority ground material and passes its texture from RaceFxManager to the transition as the
 * target. It then advances the transition and applies the result to each wheel material together
 * with that material's stored base textures.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Graphics;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
    public class VehicleWheelDirtiness : IDeletable
    {
        private const string WHEEL_SHADER_TAG = "_ow";

        private WheelDirtiness[]                          _wheelsDirtiness;
        /// <summary>
        /// Scratch counts reused by GetMainGroundType and cleared at the start of each call.
        /// </summary>
        private Dictionary<Material, int>                 _groundTypeOccurence = new Dictionary<Material, int>();
        private int                                       _wheelsCount;
        private VehicleActor                              _actor;
        private Material[]                                _wheelMaterials;
        /// <summary>
        /// Original main texture and bump map of each wheel material, captured when the materials
        /// are collected and handed to the transition with that material.
        /// </summary>
        private Dictionary<Material, Pair<Texture2D, Texture2D>> _baseTexture = new Dictionary<Material, Pair<Texture2D, Texture2D>>();
        private VehicleWheelDirtinessTransition           _transition;

        public VehicleWheelDirtiness(VehicleActor actor, Dynamics dynamics, float transitionDistance)
        {
            _actor      = actor;
            _transition = new VehicleWheelDirtinessTransition(_actor.DataModule, transitionDistance);
            // Materials are also collected immediately, so Update and SetDefault work before the
            // first graphics update.
            _actor.RenderingModule.GraphicsUpdatedEvent += OnGraphicsUpdated;
            OnGraphicsUpdated();

            _wheelsCount    = dynamics.GetWheelsCount();
            _wheelsDirtiness = new WheelDirtiness[_wheelsCount];
            for (int i = 0; i < _wheelsCount; i++)
            {
                _wheelsDirtiness[i] = new WheelDirtiness(dynamics, i, this);
            }
        }

        /// <summary>
        /// Releases the wheels and the transition and clears the collections. After this, Update
        /// and SetDefault cannot be used, because the transition and materials are gone.
        /// </summary>
        public void Delete()
        {
            _actor = null;
            if (_wheelsDirtiness != null)
            {
                for (int i = 0; i < _wheelsCount; i++)
                {
                    _wheelsDirtiness[i].Delete();
                }
                System.Array.Clear(_wheelsDirtiness, 0, _wheelsCount);
            }

            if (_groundTypeOccurence != null)
            {
                _groundTypeOccurence.Clear();
                _groundTypeOccurence = null;
            }

            if (_wheelMaterials != null)
            {
                System.Array.Clear(_wheelMaterials, 0, _wheelMaterials.Length);
                _wheelMaterials = null;
            }

            if (_baseTexture != null)
            {
                _baseTexture.Clear();
                _baseTexture = null;
            }

            if (_transition != null)
            {
                _transition.Delete();
                _transition = null;
            }
        }

        public void Update()
        {
            // The target is set before the transition advances, and the materials then receive the
            // advanced state.
            _transition.SetTarget(RaceFxManager.GetWheelTextureByMaterialGuid(GetMainGroundType()));
            _transition.Update();
            ApplyTexturesToMaterial(_transition);
        }

        public void SetDefault()
        {
            _transition.Clear();
            ApplyTexturesToMaterial(_transition);
        }


        /// <summary>
        /// Rebuilds the base textures from scratch for the newly collected materials; a material
        /// that appears more than once keeps a single entry.
        /// </summary>
        private void OnGraphicsUpdated()
        {
            _wheelMaterials = GetWheelMaterials(_actor);
            _baseTexture.Clear();
            for (int i = 0; i < _wheelMaterials.Length; i++)
            {
                Material wheelMaterial = _wheelMaterials[i];
                if (wheelMaterial != null && !_baseTexture.ContainsKey(wheelMaterial))
                {
                    Texture2D tex    = (Texture2D)wheelMaterial.GetTexture(VehicleWheelDirtinessTransition.Uniforms.MainTex);
                    Texture2D bumpTx = (Texture2D)wheelMaterial.GetTexture(VehicleWheelDirtinessTransition.Uniforms.BumpMap);
                    _baseTexture.Add(wheelMaterial, new Pair<Texture2D, Texture2D>(tex, bumpTx));
                }
            }
        }

        /// <summary>
        /// Every non-null material in _wheelMaterials has a _baseTexture entry, because
        /// OnGraphicsUpdated fills both from the same array.
        /// </summary>
        private void ApplyTexturesToMaterial(VehicleWheelDirtinessTransition transition)
        {
            for (int i = 0; i < _wheelMaterials.Length; i++)
            {
                Material wheelMaterial = _wheelMaterials[i];
                if (wheelMaterial != null)
                {
                    transition.AssignTexture(wheelMaterial, _baseTexture[wheelMaterial]);
                }
            }
        }

        /// <summary>
        /// Majority vote over the wheels' ground materials, ignoring wheels that report null.
        /// Example: asphalt, dirt, dirt and null give dirt with a count of 2. Only a strictly
        /// higher count replaces the leader, so a tie keeps the entry enumerated first; if there
        /// are no grounds, the result is null.
        /// </summary>
        private Material GetMainGroundType()
        {
            _groundTypeOccurence.Clear();
            for (int i = 0; i < _wheelsCount; i++)
            {
                Material groundTypeMaterial = _wheelsDirtiness[i].GetGroundType();
                if (groundTypeMaterial != null)
                {
                    if (_groundTypeOccurence.ContainsKey(groundTypeMaterial))
                    {
                        _groundTypeOccurence[groundTypeMaterial]++;
                    }
                    else
                    {
                        _groundTypeOccurence.Add(groundTypeMaterial, 1);
                    }
                }
            }

            int      maxOccurence      = 0;
            Material maxOccurenceValue = null;
            foreach (KeyValuePair<Material, int> occurence in _groundTypeOccurence)
            {
                if (occurence.Value > maxOccurence)
                {
                    maxOccurence      = occurence.Value;
                    maxOccurenceValue = occurence.Key;
                }
            }

            return maxOccurenceValue;
        }

        /// <summary>
        /// Scans all child renderers, inactive ones included, and keeps the materials whose name
        /// contains WHEEL_SHADER_TAG.
        /// </summary>
        private Material[] GetWheelMaterials(VehicleActor actor)
        {
            Renderer[]       renderers = actor.GetComponentsInChildren<Renderer>(true);
            List<Material> materials = new List<Material>();

            for (int i = 0, count = renderers.Length; i < count; i++)
            {
                Renderer r = renderers[i];
                if (r != null)
                {
                    Material[] rMaterials = r.GetInstantiatedMaterials();
                    for (int j = 0, jCount = rMaterials.Length; j < jCount; j++)
                    {
                        Material m = rMaterials[j];
                        if (m != null && m.shader != null && m.name.Contains(WHEEL_SHADER_TAG))
                        {
                            materials.Add(m);
                        }
                    }
                }
            }

            return materials.ToArray();
        }
    }
}
