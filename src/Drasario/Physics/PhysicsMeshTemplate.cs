/*
 * Asset pairing a mesh with a serialized, inspector-hidden GUID string. The GUID property parses
 * that string on each read and gives Guid.Empty when it is empty.
 */
using System;
using Drasario.Common;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Physics {
    [UseVisualElements]
    public class PhysicsMeshTemplate : ScriptableObject {
        public Guid GUID {
            get {
                if (!string.IsNullOrEmpty(_guid))
                    return Guid.Parse(_guid);

                return Guid.Empty;
            }
        }

        public Mesh Mesh {
            get { return _mesh; }
        }

        [SerializeField, HideInInspector]
        private string _guid = "";

        [SerializeField]
        private Mesh _mesh;

        public void OnEnable() { }

        /// <summary>
        /// Both overloads replace only the mesh reference; the GUID is kept, so the template keeps
        /// its identity.
        /// </summary>
        public void Copy(PhysicsMeshTemplate source) {
            _mesh = source.Mesh;
        }

        public void Copy(Mesh mesh) {
            _mesh = mesh;
        }
    }
}
