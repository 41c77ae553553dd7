/*
 * Asset mapping game modes to addressable image references, authored as a serialized list and
 * queried by game mode.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Catalogs;
using Drasario.Core.Game;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public sealed class RaceGameModeDynamicImagesSettings : ScriptableObject
    {
        /// <summary>
        /// One serialized pair of game mode and image reference, exposed read-only at runtime.
        /// </summary>
        [System.Serializable]
        private class GameModeImageReference
        {
            [SerializeField] private ProjectSpecificGameMode _gameMode;
            [SerializeField] private AddressableReference _imageReference;
            public ProjectSpecificGameMode GameMode => _gameMode;
            public AddressableReference ImageReference => _imageReference;
        }

        [SerializeField] private List<GameModeImageReference> _gameModeImageReferences;

        /// <summary>
        /// Walks the list in order and returns the first entry whose mode equals gameMode, so a
        /// duplicated mode only ever yields its earlier image. With no match, the out value is
        /// AddressableReference.Default and the result is false.
        /// </summary>
        public bool TryGetGameModeImageReference(in ProjectSpecificGameMode gameMode, out AddressableReference imageAddressableReference)
        {
            foreach (GameModeImageReference gameModeImageReference in _gameModeImageReferences)
            {
                if (gameModeImageReference.GameMode == gameMode)
                {
                    imageAddressableReference = gameModeImageReference.ImageReference;
                    return true;
                }
            }

            imageAddressableReference = AddressableReference.Default;
            return false;
        }
    }
}
