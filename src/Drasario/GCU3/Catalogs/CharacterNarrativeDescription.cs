/*
 * Presentation data for a character in dialogue: three prefab references typed to GameObject, for
 * the portrait, the dialogue body and the dialogue props, plus a dialogue colour. Each reference
 * defaults to AddressableReference.Default and the colour defaults to white. All four values are
 * exposed read-only, with no setters, so they change only through the serialized data.
 */
using Drasario.Core.Catalogs;
using Drasario.GCA.Catalogs;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
        public sealed class CharacterNarrativeDescription
        {
                [DtdSerializeField]
                [AddressableReferenceType(typeof(GameObject))]
                private AddressableReference _portraitPrefab = AddressableReference.Default;
                [DtdSerializeField]
                [AddressableReferenceType(typeof(GameObject))]
                private AddressableReference _dialogueBodyPrefab = AddressableReference.Default;
                [DtdSerializeField]
                [AddressableReferenceType(typeof(GameObject))]
                private AddressableReference _dialoguePropsPrefab = AddressableReference.Default;
                [DtdSerializeField]
                private Color _dialogueColor = Color.white;

                public AddressableReference PortraitPrefab => _portraitPrefab;
                public AddressableReference DialogueBodyPrefab => _dialogueBodyPrefab;
                public AddressableReference DialoguePropsPrefab => _dialoguePropsPrefab;
                public Color DialogueColor => _dialogueColor;
        }
}
