using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.StoreAchievement
{
    /// <summary>
    /// Settings asset holding each store's achievement parameters, looked up by type at runtime.
    /// </summary>
    [CreateAssetMenu(fileName = "DefaultStoreAchievementsParameters", menuName = "ScriptableObjects/DefaultStoreAchievementsParameters", order = 1)]
    public sealed class DefaultStoreAchievementsParameters : ScriptableObject
    {
        /// <summary>
        /// SerializeReference lets the list hold each store's own parameter class.
        /// </summary>
        [SerializeReference]
        private List<IDefaultStoreAchievementsParameter> _parameters = new List<IDefaultStoreAchievementsParameter>();

        public List<IDefaultStoreAchievementsParameter> Parameters => _parameters;

        /// <summary>
        /// The first entry that is of the given type, or derives from it or implements it.
        /// </summary>
        public bool TryGetParameterOfType(Type type, out IDefaultStoreAchievementsParameter parameter)
        {
            for (int i = 0; i < _parameters.Count; i++)
            {
                if (_parameters[i] != null && type.IsAssignableFrom(_parameters[i].GetType()))
                {
                    parameter = _parameters[i];
                    return true;
                }
            }

            parameter = null;
            return false;
        }
    }
}
