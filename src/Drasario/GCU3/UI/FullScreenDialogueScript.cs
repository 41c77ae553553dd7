/*
 * Serializable dialogue script data: whether the player may skip it, and the ordered list of
 * scenes that the fullscreen dialogue menu plays one after another.
 */
#nullable enable

using System;
using System.Collections.Generic;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    [Serializable]
    public sealed class FullScreenDialogueScript
    {
        [SerializeField, DtdSerializeField, Tooltip("Allow the player to skip or not")]
        private bool _canBeSkipped = true;
        public bool CanBeSkipped => _canBeSkipped;

        /// <summary>
        /// The scenes play in list order.
        /// </summary>
        [SerializeField, DtdSerializeField, Tooltip("The scenes that will be chained after one another during that script")]
        private List<FullScreenDialogueScriptScene> _scenes = new();
        public IReadOnlyList<FullScreenDialogueScriptScene> Scenes => _scenes;
    }
}
