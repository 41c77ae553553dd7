/*
 * Pairs a physics-material reference with an integer event id and a priority. Sound events send
 * the event id as their ground-material parameter. The material GUID is not stored itself; it is
 * read back through the reference built in the constructor.
 */
using System;
using Drasario.Common;
using Drasario.Physics;
using Drasario.Physics.DOTS;
using UnityEngine;
using UnityEngine.Serialization;

namespace Drasario.Racing.Audio
{
    [Serializable]
    [UseVisualElements]
    public class CollisionMaterialSound
    {
        /// <summary>
        /// This builds a new instance on every get, from the singleton's default template GUID with
        /// event id 0 and priority int.MaxValue.
        /// </summary>
        public static CollisionMaterialSound Default { get
        {
            return new CollisionMaterialSound(PhysicsMaterialExtraInfosSingleton.Instance.DefaultPhysicsMaterialsExtraTemplate.GUID, 0, int.MaxValue);
        }}
        
        public Guid MaterialGUID { get { return _physicsMaterialExtraInfoReference.MaterialGuid; } }
        public int MaterialEventId { get { return _materialEventId; } }
        public int Priority { get { return _priority; } }
        
        
        [SerializeField] private PhysicsMaterialExtraInfosReference _physicsMaterialExtraInfoReference;
        [Tooltip("This will be used as the parameter value for the FMOD Event")]
        [SerializeField, FormerlySerializedAs("_eventId")] private int _materialEventId;
        [SerializeField] private int _priority;

        public CollisionMaterialSound(Guid materialGUID, int eventId, int priority = 0)
        {
            _physicsMaterialExtraInfoReference = new PhysicsMaterialExtraInfosReference(materialGUID);
            _materialEventId         = eventId;
            _priority                = priority;
        }
    }
}
