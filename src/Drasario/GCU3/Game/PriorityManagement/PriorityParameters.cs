/*
 * Serializable pair of a context id and an element id, both Invalid by default.
 * PriorityManagerSettings matches them against its collections to rank a request.
 */
using System;
using Drasario.Core;
using UnityEngine;

namespace Drasario.GCU3.Game.PriorityManagement
{
    [Serializable]
    [Common.UseVisualElementsAttribute]
    public sealed class PriorityParameters
    {
        [SerializeField]
        [UniqueIdLinker(typeof(PriorityContext))]
        private UniqueId _priorityContext = UniqueId.Invalid;
        [SerializeField]
        [UniqueIdLinker(typeof(PriorityElement))]
        private UniqueId _priorityElement = UniqueId.Invalid;

        public UniqueId ContextUid => _priorityContext;
        public UniqueId ElementUid => _priorityElement;
    }
}
