/*
 * Links a GameObject to a physics material extra-info entry through a GUID string, then puts the
 * matching blob on its entity as a PhysicsMaterialExtraInfosComponentData. The GUID is stored as a
 * serialized string and parsed again on each read of MaterialExtraInfosUniqueId. The baker and
 * Convert both pass that id to the PhysicsMaterialExtraInfosSingleton asset, get a blob back and
 * wrap it with Init. Both paths add nothing when the singleton instance is null, but the two
 * public lookup methods expect it to exist.
 */
using System;
using Drasario.Common;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Physics.DOTS
{
    [DisallowMultipleComponent]
    [UseVisualElements]
    public class PhysicsMaterialExtraInfosComponentAuthoring : MonoBehaviour, IConvertGameObjectToEntity
    {
        /// <summary>
        /// Kept as text so it can be serialized; an empty string means no entry and reads as
        /// Guid.Empty.
        /// </summary>
        [SerializeField, PhysicsMaterialGuid]
        private string _materialExtraInfosUniqueId = "";

        public Guid MaterialExtraInfosUniqueId
        {
            get
            {
                if (string.IsNullOrEmpty(_materialExtraInfosUniqueId))
                    return Guid.Empty;

                Guid id = Guid.Empty;
                // On a malformed string TryParse leaves id as Guid.Empty, so after the error is
                // logged the lookup runs as if the field were empty.
                if (!Guid.TryParse(_materialExtraInfosUniqueId, out id))
                    IDrasarioLogger.LogError<PhysicsRuntimeTags>("Guid not valid" + _materialExtraInfosUniqueId);

                return id;
            }
            // Stores the hyphenated form that Guid.ToString produces, which TryParse reads back to
            // the same value.
            set { _materialExtraInfosUniqueId = value.ToString(); }
        }
        
        /// <summary>
        /// Baking path: asks for the entity with WorldSpace transform usage and fetches the blob
        /// through the authoring component's helper, so lookup errors report that object's name.
        /// </summary>
        public class PhysicsMaterialExtraInfosComponentAuthoringBaker : Baker<PhysicsMaterialExtraInfosComponentAuthoring>
        {
            public override void Bake(PhysicsMaterialExtraInfosComponentAuthoring dynamicBufferTriggerEventAuthoring)
            {
                if (SingletonScriptableObject<PhysicsMaterialExtraInfosSingleton>.Instance != null)
                {
                    PhysicsMaterialExtraInfosBlob physicsMaterialExtraInfosBlob
                        = dynamicBufferTriggerEventAuthoring.GetPhysicsMaterialExtraInfosBlob();
					
                    PhysicsMaterialExtraInfosComponentData physicsMaterialExtraInfosComponentData = new PhysicsMaterialExtraInfosComponentData();
                    physicsMaterialExtraInfosComponentData.Init(physicsMaterialExtraInfosBlob);
                
                    var entity = GetEntity(TransformUsageFlags.WorldSpace);
                    AddComponent(entity, physicsMaterialExtraInfosComponentData);
                }
            }
        }

        public PhysicsMaterialExtraInfosTemplate GetPhysicsMaterialExtraInfosTemplate()
        {
            return SingletonScriptableObject<PhysicsMaterialExtraInfosSingleton>.Instance
                .GetPhysicsMaterialExtraInfosTemplate(MaterialExtraInfosUniqueId);
        }

        public PhysicsMaterialExtraInfosBlob GetPhysicsMaterialExtraInfosBlob()
        {
            // When the id is not found, the error is logged and the out value is returned anyway,
            // so the callers still add a component built from it.
            if (!SingletonScriptableObject<PhysicsMaterialExtraInfosSingleton>.Instance
                .TryGetPhysicsMaterialExtraInfosBlob(MaterialExtraInfosUniqueId, out PhysicsMaterialExtraInfosBlob physicsMaterialExtraInfosBlob))
            {
                IDrasarioLogger.LogError<PhysicsRuntimeTags>(
                    $"Actor : {this.name} / Guid not found : {this.MaterialExtraInfosUniqueId} " );
            }
            return physicsMaterialExtraInfosBlob;
        }

        /// <summary>
        /// Older IConvertGameObjectToEntity path: writes the same component as the baker, but onto
        /// the entity it is given.
        /// </summary>
        public void Convert(Entity entity, EntityManager entityManager)
        {
            if (SingletonScriptableObject<PhysicsMaterialExtraInfosSingleton>.Instance != null)
            {
                PhysicsMaterialExtraInfosBlob physicsMaterialExtraInfosBlob 
                    = GetPhysicsMaterialExtraInfosBlob();
                
                PhysicsMaterialExtraInfosComponentData physicsMaterialExtraInfosComponentData = new PhysicsMaterialExtraInfosComponentData();
                physicsMaterialExtraInfosComponentData.Init(physicsMaterialExtraInfosBlob);
                
                entityManager.AddComponentData(entity, 
                    physicsMaterialExtraInfosComponentData);
            }
        }
    }
}
