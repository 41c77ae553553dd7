/*
 * Serializable labelled priority element identified by a UniqueId, which starts as
 * NeedsRegistration. ToString prints the label followed by the id, which is used in log messages.
 */
using System;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using UnityEngine;

namespace Drasario.GCU3.Game.PriorityManagement
{
    [Serializable]
    [UseVisualElementsAttribute]
    public sealed class PriorityElement : IUnique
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
