/*
 * Chooses a Unity Physics PhysicsMaterialTemplate for a collider name, and turns a template into
 * runtime Material and CollisionFilter values. The name lookup walks the serialized entries in
 * order and returns the first one that has any name contained in the given name. When no entry
 * matches, it falls back to the default template.
 */
using System.Collections.Generic;
using Drasario.Common;
using Unity.Entities;
using Unity.Physics;
using Unity.Physics.Authoring;
using UnityEngine;
using Material = Unity.Physics.Material;

namespace Drasario.Physics {
    public class PhysicsMaterialTemplateSingleton : SingletonScriptableObject<PhysicsMaterialTemplateSingleton> {
        [System.Serializable]
        private class PhysicsMaterialTemplateByColNames {
            public List<string> ColNames {
                get { return _colNames; }
            }

            public PhysicsMaterialTemplate PhysicsMaterialTemplate {
                get { return _physicsMaterialTemplate; }
            }

            [SerializeField]
            private List<string> _colNames;

            [SerializeField]
            private PhysicsMaterialTemplate _physicsMaterialTemplate;
        }

        [SerializeField]
        private PhysicsMaterialTemplate _defaultPhysicsMaterialTemplate;

        [SerializeField]
        private List<PhysicsMaterialTemplateByColNames> _physicsMaterialTemplateByColNames =
            new List<PhysicsMaterialTemplateByColNames>();

        /// <summary>
        /// The first match wins, not the best one. Contains is ordinal and case-sensitive, so an
        /// entry listing "Wheel" matches "FrontWheel_L" but not "frontwheel". An earlier entry
        /// listing "Wheel" also shadows a later entry listing "FrontWheel".
        /// </summary>
        public PhysicsMaterialTemplate GetMaterialTemplateByColNames(string colName) {
            foreach (var physicsMaterialTemplateByColName in _physicsMaterialTemplateByColNames) {
                foreach (var col in physicsMaterialTemplateByColName.ColNames) {
                    if (colName.Contains(col)) {
                        return physicsMaterialTemplateByColName.PhysicsMaterialTemplate;
                    }
                }
            }

            return _defaultPhysicsMaterialTemplate;
        }

        /// <summary>
        /// Copies the friction and restitution values together with their combine policies.
        /// CustomTags is always 0, whatever the template holds.
        /// </summary>
        public Material GetPhysicsMaterial(PhysicsMaterialTemplate physicsMaterialTemplate) {
            return new Material {
                Friction = physicsMaterialTemplate.Friction.Value,
                FrictionCombinePolicy = physicsMaterialTemplate.Friction.CombineMode,
                Restitution = physicsMaterialTemplate.Restitution.Value,
                RestitutionCombinePolicy = physicsMaterialTemplate.Restitution.CombineMode,
                CustomTags = 0,
            };
        }

        /// <summary>
        /// Only BelongsTo and CollidesWith come from the template; GroupIndex keeps its default of
        /// 0.
        /// </summary>
        public CollisionFilter GetCollisionFilter(PhysicsMaterialTemplate physicsMaterialTemplate) {
            return new CollisionFilter {
                BelongsTo = physicsMaterialTemplate.BelongsTo.Value,
                CollidesWith = physicsMaterialTemplate.CollidesWith.Value
            };
        }
    }
}
