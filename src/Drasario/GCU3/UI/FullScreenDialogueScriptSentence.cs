/*
 * Serializable data for one line of dialogue: the speaking character's id and the localized,
 * replaceable text shown.
 */
#nullable enable

using System;
using Drasario.Core;
using Drasario.Core.Formatting.ReplacementString;
using Drasario.Core.Localization;
using Drasario.Serialization;
using Drasario.GCU3.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    [Serializable]
    public sealed class FullScreenDialogueScriptSentence
    {
        /// <summary>
        /// An invalid speaker goes straight to the transitions handler, which also gets
        /// UniqueId.Invalid when a scene has no sentence.
        /// </summary>
        [SerializeField, DtdSerializeField, UniqueIdLinker(typeof(CharacterDescription)), Tooltip("The character speaking. Can be invalid if no one is speaking")]
        private UniqueId _speaker = UniqueId.Invalid;
        public UniqueId Speaker => _speaker;

        [SerializeField, DtdSerializeField, Tooltip("The text being said")]
        private ReplaceableLocalizedString _text = new();
        public ReplaceableLocalizedString Text => _text;
    }
}
