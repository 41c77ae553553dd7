/*
 * A UI component that shows exactly one player icon, picked by list index.
 */
using System.Collections.Generic;
using UnityEngine;
using Drasario.Game.UI.ARSystem;

namespace Drasario.GCU3.Race.UI
{
    public sealed class PlayerOpponentRaceARComponent : IARComponent
    {
        [SerializeField]
        private List<GameObject> _playerIcons = default;

        /// <summary>
        /// Icon i is shown only when i equals playerId. With playerId 1 only the second icon is
        /// active, and an id outside the list, such as -1, hides every icon.
        /// </summary>
        public void SetPlayerIconActive(int playerId)
        {
            for (int i = 0; i < _playerIcons.Count; i++)
            {
                _playerIcons[i].SetActive(playerId == i);
            }
        }
    }
}
