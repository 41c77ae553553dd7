using System;

namespace Unity.Entities
{
    /// <summary>
    /// Implement this interface in a MonoBehaviour to control conversion of the GameObject to DOTS
    /// Entity Component System.
    /// </summary>
    public interface IConvertGameObjectToEntity
    {
        /// <summary>
        /// Called with the entity created for this GameObject and the manager that owns it.
        /// </summary>
        void Convert(Entity entity, EntityManager entityManager);
    }
}
