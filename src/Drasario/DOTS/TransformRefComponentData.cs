/*
 * Stores a Transform's instance ID as a plain int in an entity component, since component data
 * cannot hold the managed Transform.
 */
using UnityEngine;
using Unity.Entities;

namespace Drasario.DOTS
{
    public struct TransformRefComponentData : IComponentData
    {
        #region Fields
        public int TransformRef; // Transform instance id
        #endregion // Fields

        #region Methods
        public TransformRefComponentData(Transform transform)
        {
            TransformRef = transform.GetInstanceID();
        }
        #endregion // Methods
    }
}
