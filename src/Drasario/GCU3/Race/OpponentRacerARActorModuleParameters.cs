/*
 * Inspector configuration for OpponentRacerARActorModule: which opponent kinds get AR labels, the
 * addressable label prefabs for AI and players, and the label offset.
 */
using Drasario.Common;
using Drasario.Core.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.Race
{
    [UseVisualElements]
    public sealed class OpponentRacerARActorModuleParameters : ScriptableObject
    {
        #region Inspector Fields
        [SerializeField]
        private ARDisplayMode _displayMode = ARDisplayMode.DisplayPlayers | ARDisplayMode.DisplayAI;

        [SerializeField]
        private AddressableReference _opponentIARacerARPrefab = AddressableReference.Default;

        [SerializeField]
        private AddressableReference _opponentPlayerRacerARPrefab = AddressableReference.Default;

        /// <summary>
        /// The Vector3 converts implicitly to Vector2, dropping z, so the default offset is (0, 2).
        /// </summary>
        [SerializeField]
        private Vector2 _arPositionOffset = new Vector3(0f, 2f, 0f);
        #endregion

        #region Public Accessors
        public ARDisplayMode DisplayMode => _displayMode;

        public AddressableReference OpponentIARacerARPrefab => _opponentIARacerARPrefab;

        public AddressableReference OpponentPlayerRacerARPrefab => _opponentPlayerRacerARPrefab;

        public Vector2 ARPositionOffset => _arPositionOffset;
        #endregion

        #region Nested Types
        /// <summary>
        /// Flag values are 2 and 4. With None, no prefab loads and no labels are ever created.
        /// </summary>
        [System.Flags]
        public enum ARDisplayMode : byte
        {
            None = 0,
            DisplayPlayers = 1 << 1,
            DisplayAI = 1 << 2
        }
        #endregion
    }
}
