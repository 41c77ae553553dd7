/*
 * Ranks priority requests by position in the inspector. A context's priority is the index of the
 * first collection whose ContextId matches. An element's priority is its index in that
 * collection's ordered list, so smaller means earlier. A miss gives int.MaxValue, logs a warning
 * and returns false. For example, with collections [A, B] where B lists [x, y, z], a request for
 * (B, z) gives context 1 and element 2.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using UnityEngine;

namespace Drasario.GCU3.Game.PriorityManagement
{
    [UseVisualElementsAttribute]
    public sealed class PriorityManagerSettings : ScriptableObject
    {
        [Serializable]
        [UseVisualElementsAttribute]
        public sealed class ContextualElementsCollection
        {
            [SerializeField]
            [UniqueIdLinker(typeof(PriorityContext))]
            private UniqueId _contextId = UniqueId.Invalid;
            [SerializeField]
            [UniqueIdLinker(typeof(PriorityElement))]
            private List<UniqueId> _orderedElements = new List<UniqueId>();

            public UniqueId ContextId => _contextId;

            public bool TryGetPriorityForElement(in UniqueId elementId, out int elementPriority)
            {
                var count = _orderedElements.Count;
                for (var i = 0; i < count; i++)
                {
                    // If an id appears twice, the first occurrence sets the priority.
                    if (_orderedElements[i] == elementId)
                    {
                        elementPriority = i;
                        return true;
                    }
                }

                Common.IDrasarioLogger.LogWarning<GCU3Tags.PriorityManagement>(
                    GetType().Name,
                    $"Couldn't find priority for element {elementId} in context {_contextId}");

                // A missing element is ranked after every listed element.
                elementPriority = int.MaxValue;
                return false;
            }
        }
        
        [SerializeField]
        private List<PriorityContext> _contexts = new List<PriorityContext>();
        [SerializeField]
        private List<PriorityElement> _elements = new List<PriorityElement>();
        [SerializeField]
        private List<ContextualElementsCollection> _contextualElementCollections = new List<ContextualElementsCollection>();

        public bool TryRetrievePrioritiesForRequest(in PriorityRequest request, out int contextPriority, out int elementPriority)
        {
            // Both indices default to the lowest priority, so on failure PriorityManager still has
            // values to sort with.
            contextPriority = int.MaxValue;
            elementPriority = int.MaxValue;
            
            var contextualElementsCount = _contextualElementCollections.Count;
            for (var i = 0; i < contextualElementsCount; i++)
            {
                if (_contextualElementCollections[i].ContextId == request.Parameters.ContextUid)
                {
                    // The context index is set before the element lookup, so a known context keeps
                    // its rank even when the element is missing.
                    contextPriority = i;
                    return _contextualElementCollections[i].TryGetPriorityForElement(
                        request.Parameters.ElementUid, 
                        out elementPriority);
                }
            }

            Common.IDrasarioLogger.LogWarning<GCU3Tags.PriorityManagement>(GetType().Name, $"Couldn't find priority for context {request.Parameters.ContextUid}");

            return false;
        }
    }
}
