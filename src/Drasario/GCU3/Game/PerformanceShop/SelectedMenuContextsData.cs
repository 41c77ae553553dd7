namespace Drasario.GCU3.Game.PerformanceShop
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
#if UNITY_EDITOR
    using UnityEditor;
#endif

    /// <summary>
    /// Holder class for selected contexts
    /// </summary>
    public class SelectedMenuContextsData
    {
        private HashSet<Type> _selectionContexts = new HashSet<Type>();

        /// <summary>
        /// Add a context for this selection
        /// </summary>
        /// <returns>True if the context has been added properly</returns>
        public bool Add<T_Context>()
            where T_Context : MenuContextBuildingSpecializedSelection
        {
            return _selectionContexts.Add(typeof(T_Context));
        }

        /// <summary>
        /// Remove a context from this selection
        /// </summary>
        /// <typeparam name="T_Context"></typeparam>
        /// <returns>True if the context has been removed properly</returns>
        public bool Remove<T_Context>()
            where T_Context : MenuContextBuildingSpecializedSelection
        {
            return _selectionContexts.Remove(typeof(T_Context));
        }

        /// <summary>
        /// Determine if a context is inside
        /// </summary>
        /// <typeparam name="T_Context"></typeparam>
        /// <returns>True if the context is inside the selection holder</returns>
        public bool Contains<T_Context>()
            where T_Context : MenuContextBuildingSpecializedSelection
        {
            return Contains(typeof(T_Context));
        }

        /// <summary>
        /// Determine if a context is inside
        /// </summary>
        /// <returns>True if the context is inside the selection holder</returns>
        public bool Contains(Type contextType)
        {
            return _selectionContexts.Contains(contextType);
        }
        
        /// <summary>
        /// Clears everything from this selection
        /// </summary>
        public void Clear()
        {
            _selectionContexts.Clear();
        }

        /// <summary>
        /// Gets the selection contexts
        /// </summary>
        /// <returns></returns>
        public HashSet<Type> GetSelectionContexts()
        {
            return _selectionContexts;
        }
    }
}
