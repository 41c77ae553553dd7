/*
 * Abstract base for the vehicle context settings. It holds serialized activation and deactivation
 * times and copies them in Clone. Subclasses supply AddComponentData and extend OnPostDeserialize,
 * Clone and Dispose by calling the base versions.
 */
using System;
using UnityEngine;
using Drasario.Common;
using Drasario.Serialization;
using Unity.Entities;
using Drasario.Vehicle.DOTS;

namespace Drasario.Vehicle
{
    [System.Serializable]
    public abstract class ContextData : IData, IProjectProxy, IDisposable
    {
        public float ActivationTime => _activationTime;
        public float DeactivationTime => _deactivationTime;

        [DtdSerializeField] private float _activationTime;
        [DtdSerializeField] private float _deactivationTime = 0.2f;

        public abstract void AddComponentData(EntityManager entityManager, Entity entity);

        public virtual void Clone(IData data)
        {
            // A null or differently typed argument makes this cast null and the next line throw.
            var contextData = data as ContextData;
            _activationTime = contextData._activationTime;
            _deactivationTime = contextData._deactivationTime;
        }
        public virtual void OnPostDeserialize()
        {
            
        }
        public virtual void OnPreRemove()
        {
            // Removal goes through Dispose, so a subclass's native curves are released when it is
            // removed.
            Dispose();
        }
        public virtual void Dispose()
        {
            
        }
    }
}
