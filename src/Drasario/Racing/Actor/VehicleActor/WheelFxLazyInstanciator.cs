/*
 * Instantiates ground and drift particle effects for a wheel from prefab maps keyed by ground
 * material GUID, with separate maps for front and rear wheels. Each of the four maps is filled
 * from RaceFxManager on its first request and reused afterwards. A material with no prefab in the
 * map yields null. Delete clears and drops the maps, and the next request fills them again.
 */
using Drasario.Common;
using Drasario.Physics;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
    public class WheelFxLazyInstanciator : IWheelFxInstanciator, IDeletable
    {
        Dictionary<Guid, ParticleSystem> _groundFxPrefabsByMaterialFront;
        Dictionary<Guid, ParticleSystem> _groundFxPrefabsByMaterialRear;

        Dictionary<Guid, ParticleSystem> _driftFxPrefabsByMaterialFront;
        Dictionary<Guid, ParticleSystem> _driftFxPrefabsByMaterialRear;

        public void Delete()
        {
            _groundFxPrefabsByMaterialFront?.Clear();
            _groundFxPrefabsByMaterialFront = null;
            _groundFxPrefabsByMaterialRear?.Clear();
            _groundFxPrefabsByMaterialRear = null;

            _driftFxPrefabsByMaterialFront?.Clear();
            _driftFxPrefabsByMaterialFront = null;
            _driftFxPrefabsByMaterialRear?.Clear();
            _driftFxPrefabsByMaterialRear = null;
        }

        public ParticleSystem InstantiateGroundParticleSystem(Guid groundMaterialGuid, bool isFrontWheel)
        {
            // The axle picks the front or rear map. A null map means it has not been filled yet.
            Dictionary<Guid, ParticleSystem> groundFxPrefabsByMaterial = isFrontWheel ? _groundFxPrefabsByMaterialFront : _groundFxPrefabsByMaterialRear;

            if (groundFxPrefabsByMaterial == null)
            {
                groundFxPrefabsByMaterial = new Dictionary<Guid, ParticleSystem>();
                // The map is stored only after RaceFxManager fills it through ref, so an empty
                // result is cached too and is not fetched again.
                RaceFxManager.FillMaterialGroundFxMap(ref groundFxPrefabsByMaterial, isFrontWheel);
                if (isFrontWheel)
                    _groundFxPrefabsByMaterialFront = groundFxPrefabsByMaterial;
                else
                    _groundFxPrefabsByMaterialRear = groundFxPrefabsByMaterial;
            }

            ParticleSystem groundFxPrefab;
            if (groundFxPrefabsByMaterial.TryGetValue(groundMaterialGuid, out groundFxPrefab))
            {
                var fxInst = MonoBehaviour.Instantiate(groundFxPrefab);
                // Unity names the instance after the prefab with "(Clone)", and the material label
                // is appended after an underscore.
                fxInst.name = fxInst.name + "_" + GetMaterialLabel(groundMaterialGuid);
                return fxInst;
            }
            return null;
        }

        /// <summary>
        /// Mirrors InstantiateGroundParticleSystem, using the drift maps filled by
        /// FillMaterialDriftFxMap.
        /// </summary>
        public ParticleSystem InstantiateDriftParticleSystem(Guid groundMaterialGuid, bool isFrontWheel)
        {
            Dictionary<Guid, ParticleSystem> driftFxPrefabsByMaterial = isFrontWheel ? _driftFxPrefabsByMaterialFront : _driftFxPrefabsByMaterialRear;

            if (driftFxPrefabsByMaterial == null)
            {
                driftFxPrefabsByMaterial = new Dictionary<Guid, ParticleSystem>();
                RaceFxManager.FillMaterialDriftFxMap(ref driftFxPrefabsByMaterial, isFrontWheel);
                if (isFrontWheel)
                    _driftFxPrefabsByMaterialFront = driftFxPrefabsByMaterial;
                else
                    _driftFxPrefabsByMaterialRear = driftFxPrefabsByMaterial;
            }

            ParticleSystem driftFxPrefab;
            if (driftFxPrefabsByMaterial.TryGetValue(groundMaterialGuid, out driftFxPrefab))
            {
                var fxInst = MonoBehaviour.Instantiate(driftFxPrefab);
                fxInst.name = fxInst.name + "_" + GetMaterialLabel(groundMaterialGuid);
                return fxInst;
            }
            return null;
        }

        /// <summary>
        /// Uses the ToString of the registered extra-infos template for the material, or a fixed
        /// fallback text when the GUID has no template.
        /// </summary>
        private string GetMaterialLabel(Guid groundMaterialGuid)
        {
            var materialExtraInfosTemplate = PhysicsMaterialExtraInfosSingleton.Instance.GetPhysicsMaterialExtraInfosTemplate(groundMaterialGuid);
            if (materialExtraInfosTemplate != null)
                return materialExtraInfosTemplate.ToString();
            return "Undetailed PhysicsMaterial";
        }
    }
}
