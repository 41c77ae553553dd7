/*
 * Holds the list of physics mesh templates and resolves a mesh by GUID, or a template by its list
 * index. OnEnable rebuilds a GUID-to-mesh dictionary from the templates that have a mesh, and
 * OnDisable clears and drops it. GetMesh scans the list directly, so it does not depend on that
 * dictionary.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Physics {
    [UseVisualElements]
    public class PhysicsMeshSingleton : SingletonScriptableObject<PhysicsMeshSingleton> {
        public List<PhysicsMeshTemplate> PhysicsColliderTemplateList {
            get { return _physicsMeshTemplateList; }
        }

        [SerializeField]
        private List<PhysicsMeshTemplate> _physicsMeshTemplateList = new List<PhysicsMeshTemplate>();

        private Dictionary<Guid, Mesh> _physicsMeshDictionnary = new Dictionary<Guid, Mesh>();

        protected override void OnEnable() {
            base.OnEnable();
            _physicsMeshDictionnary = new Dictionary<Guid, Mesh>();
            FillDictionnary();
        }

        protected override void OnDisable() {
            ClearDictionnary();
            _physicsMeshDictionnary = null;
            base.OnDisable();
        }

        /// <summary>
        /// Returns the mesh of the first template whose GUID matches, which may itself be null.
        /// When no template matches, it logs a warning and returns null.
        /// </summary>
        public Mesh GetMesh(Guid guid) {
            foreach (PhysicsMeshTemplate physicsMeshTemplate in _physicsMeshTemplateList) {
                if (physicsMeshTemplate.GUID == guid) {
                    return physicsMeshTemplate.Mesh;
                }
            }

            IDrasarioLogger.LogWarning<PhysicsRuntimeTags>($"Mesh not found for GUID {guid}");
            return null;
        }

        /// <summary>
        /// Compares with Unity object equality and returns -1 when the template is absent.
        /// </summary>
        public int GetIndexOfTemplate(PhysicsMeshTemplate physicsColliderTemplate) {
            for (int i = 0; i < _physicsMeshTemplateList.Count; i++) {
                if (_physicsMeshTemplateList[i] == physicsColliderTemplate) {
                    return i;
                }
            }

            return -1;
        }

        private void FillDictionnary() {
            ClearDictionnary();
            foreach (PhysicsMeshTemplate physicsMeshTemplate in _physicsMeshTemplateList) {
                if (physicsMeshTemplate != null && physicsMeshTemplate.Mesh != null) {
                    // Dictionary.Add throws ArgumentException on a repeated key, so GUIDs must be
                    // unique among templates that have a mesh.
                    _physicsMeshDictionnary.Add(physicsMeshTemplate.GUID, physicsMeshTemplate.Mesh);
                }
            }
        }

        private void ClearDictionnary() {
            if (_physicsMeshDictionnary != null) {
                // Only removes the references; the meshes themselves are not destroyed.
                _physicsMeshDictionnary.Clear();
            }
        }
    }
}
