/*
 * Extends selection handling to per-player MultiplayerEventSystems, remembering the last selected
 * object for each of them. The current EventSystem still goes through the base behaviour. Each
 * other event system gets its remembered selection back if that object is still active; failing
 * that, it gets its first selected object, and failing that, the handler's first selectable.
 * Whenever the context is pushed or regains focus, Init enables the players' event systems, either
 * for every player or only for the responsible one.
 */
using System.Collections.Generic;
using System.Linq;
using Drasario.Common;
using Drasario.Core.Inputs;
using Drasario.Core.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace Drasario.GCU3.UI
{
    public class MultiplayerMenuContext : MenuContext, IVirtualMouseDisplayerMenuContext
    {
        /// <summary>
        /// Number of player slots Init checks; event systems of players at higher indices are left
        /// as they are.
        /// </summary>
        private const int MAX_PLAYERS = 4;

        /// <summary>
        /// Keyed by event system. Entries are added or overwritten but never removed here, so a
        /// stored object may later be destroyed or inactive.
        /// </summary>
        private Dictionary<MultiplayerEventSystem, GameObject> _lastSelectablesByEventSystems;

        public bool IsMouseDisplayed { get => true; }

        public MultiplayerMenuContext(BaseUIHandler handler, MenuContext ownerContext) :
            base(handler, ownerContext, ActionFlags.UseBack | ActionFlags.UseMenu, OptionFlags.None)
        {
            _lastSelectablesByEventSystems = new Dictionary<MultiplayerEventSystem, GameObject>();
        }

        public override void OnMenuHasFocus(MenuContextFocusInfos focusInfos = null)
        {
            base.OnMenuHasFocus(focusInfos);
            Init();
        }

        public override void OnContextPushed()
        {
            base.OnContextPushed();
            Init();
        }

        public override void ForceSelectionState(EventSystem eventSystem, GameObject selection)
        {
            if (eventSystem == EventSystem.current)
            {
                base.ForceSelectionState(eventSystem, selection);
                return;
            }

            // Event systems that are not MultiplayerEventSystems are ignored.
            if (eventSystem is not MultiplayerEventSystem multiplayerEventSystem) return;

            SetLastSelectable(multiplayerEventSystem, selection);
            multiplayerEventSystem.firstSelectedGameObject = selection;
            InputSystemCustomUIInputModule.Module()?.TrySetCurrentSelectable(selection, multiplayerEventSystem);
        }

        public override void SetupSelectionState(EventSystem eventSystem)
        {
            MultiplayerEventSystem mp = eventSystem as MultiplayerEventSystem;
            if (eventSystem == EventSystem.current)
            {
                base.SetupSelectionState(eventSystem);
                return;
            }

            // mp is null when the event system is not a MultiplayerEventSystem, and Unity's bool
            // conversion then reads it as false.
            if (_handler == null || !mp) return;

            GameObject selection;
            // A remembered selection is reused only if it still exists and is active in the
            // hierarchy.
            if (_lastSelectablesByEventSystems.TryGetValue(mp, out GameObject lastSelectable) &&
                lastSelectable != null &&
                lastSelectable.activeInHierarchy)
            {
                selection = lastSelectable;
            }
            else
            {
                selection = mp.firstSelectedGameObject;
                if (selection == null)
                {
                    selection = _handler.GetFirstSelectable();
                }
            }

            // The choice is written back as firstSelectedGameObject and is also remembered, so
            // later setups start from it.
            mp.firstSelectedGameObject = selection;
            (eventSystem.currentInputModule as InputSystemCustomUIInputModule)?.TrySetCurrentSelectable(selection,
                mp);
            SetLastSelectable(mp, selection);
        }

        public override void SaveSelectionState()
        {
            base.SaveSelectionState();
            // Snapshots run only when IsLastContext holds. The loop runs over a copy of the keys
            // because SetLastSelectable writes into the dictionary while it iterates.
            if (!IsLastContext() || _lastSelectablesByEventSystems == null) return;
            foreach (MultiplayerEventSystem mp in _lastSelectablesByEventSystems.Keys.ToList())
            {
                SetLastSelectable(mp, mp.currentSelectedGameObject);
            }
        }

        public GameObject GetLastSelectable(MultiplayerEventSystem multiplayerEventSystem)
        {
            if (_lastSelectablesByEventSystems == null) return null;
            return !_lastSelectablesByEventSystems.TryGetValue(multiplayerEventSystem, out GameObject lastSelectable)
                ? null
                : lastSelectable;
        }

        private void Init()
        {
            // A handler that is not an IMultiplayerMenu is treated as single-player, with player 0
            // responsible. A multiplayer menu enables every existing player's event system. For a
            // single-player menu, int.MinValue matches no index until ResponsiblePlayerId replaces
            // it. Example: with IsMultiplayer false and ResponsiblePlayerId 2, player 2 is enabled
            // and players 0, 1 and 3 are disabled.
            int responsibleIndex = int.MinValue;
            bool isMultiplayer = false;
            if (Handler is IMultiplayerMenu multiplayerMenu)
            {
                isMultiplayer = multiplayerMenu.IsMultiplayer;
                if (!isMultiplayer)
                {
                    responsibleIndex = multiplayerMenu.ResponsiblePlayerId;
                }
            }
            else
            {
                responsibleIndex = 0;
            }

            for (int i = 0; i < MAX_PLAYERS; i++)
            {
                PlayerInput playerInput = PlayerInput.GetPlayerByIndex(i);
                if (playerInput == null) continue;
                playerInput.GetComponent<MultiplayerEventSystem>().enabled = isMultiplayer ||
                                                                    (!isMultiplayer && i == responsibleIndex);
            }
        }

        private void SetLastSelectable(MultiplayerEventSystem multiplayerEventSystem, GameObject selection)
        {
            // TryAdd inserts a new key; when the key already exists, the indexer overwrites its
            // value, which gives insert-or-replace.
            if (!_lastSelectablesByEventSystems.TryAdd(multiplayerEventSystem, selection))
            {
                _lastSelectablesByEventSystems[multiplayerEventSystem] = selection;
            }
        }
    }
}
