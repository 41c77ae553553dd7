/*
 * Serializable labelled priority context identified by a UniqueId, which starts as
 * NeedsRegistration. ToString shows the label with the id for logs.
 */
using System;
using Drasario.Core;
using UnityEngine;

namespace Drasario.GCU3.Game.PriorityManagement
{
    [Serializable]
    [Common.UseVisualElementsAttribute]
    public sealed class PriorityContext : IUnique
    {
        [SerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;
        [SerializeField]
        private string _label = string.Empty;

        public UniqueId UniqueId => _uniqueId;

        public string Label => _label;

        public override string ToString()
        {
            return $"{_label} ({_uniqueId})";
        }
    }
}
