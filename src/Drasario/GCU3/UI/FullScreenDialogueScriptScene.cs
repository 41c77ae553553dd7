/*
 * Serializable description of one dialogue scene: a stage id, invalid by default, and an ordered
 * list of sentences that the fullscreen dialogue menu steps through by index.
 */
#nullable enable

using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Serialization;
using Drasario.GCU3.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    [Serializable]
    public sealed class FullScreenDialogueScriptScene
    {
        [SerializeField, DtdSerializeField, UniqueIdLinker(typeof(DialogStageDescription)), Tooltip("The stage where this is happening")]
        private UniqueId _stage = UniqueId.Invalid;
        public UniqueId Stage => _stage;

        /// <summary>
        /// Order matters: the menu shows one sentence per accepted advance and moves on to the next
        /// scene after the last entry.
        /// </summary>
        [SerializeField, DtdSerializeField, Tooltip("The sentences that will be played sequentially in that scene")]
        private List<FullScreenDialogueScriptSentence> _sentences = new();
        public IReadOnlyList<FullScreenDialogueScriptSentence> Sentences => _sentences;
    }
}
