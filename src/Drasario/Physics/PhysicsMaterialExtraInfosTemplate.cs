/*
 * Asset holding one set of physics material extra infos under a serialized, inspector-hidden GUID
 * string, which the singletons use as a lookup key. ConvertToCurve and GenerateCollisionCurves
 * forward to the held infos.
 */
using System;
using Drasario.Common;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Random = Unity.Mathematics.Random;


namespace Drasario.Physics {
    [UseVisualElements]
    public class PhysicsMaterialExtraInfosTemplate : ScriptableObject {
        /// <summary>
        /// Parsed on every read: an empty string gives Guid.Empty, and Guid.Parse throws
        /// FormatException on a malformed string.
        /// </summary>
        public Guid GUID {
            get {
                if (!string.IsNullOrEmpty(_guid))
                    return Guid.Parse(_guid);

                return Guid.Empty;
            }
        }

        public PhysicsMaterialExtraInfos PhysicsMaterialExtraInfos {
            get { return _physicsMaterialExtraInfos; }
        }
        
        [SerializeField]
        [HideInInspector]
        private string _guid = "";
        
        [SerializeField]
        private PhysicsMaterialExtraInfos _physicsMaterialExtraInfos;

        public void OnEnable() { }

        /// <summary>
        /// Replaces only the infos; this template keeps its own GUID.
        /// </summary>
        public void Copy(PhysicsMaterialExtraInfosTemplate source) {
            _physicsMaterialExtraInfos = source.PhysicsMaterialExtraInfos;
        }

        public void ConvertToCurve() {
            _physicsMaterialExtraInfos.ConvertToCurve();
        }

        public void GenerateCollisionCurves() {
            _physicsMaterialExtraInfos.GenerateCollisionCurves();
        }
    }
}
