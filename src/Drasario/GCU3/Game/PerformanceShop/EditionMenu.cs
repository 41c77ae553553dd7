/*
 * Drives the edit mode of the performance shop: while shown, it keeps the edition sequence on the
 * game mode's sequencer, sets the game mode's IsInEdtion flag and shows the grid graphics.
 * Initialize must run before Show. It stores the sequence and resolves the building selection menu
 * and the grid graphics from modules of the current game mode. If the container prefab does not
 * exist yet, it waits for that prefab's instantiation event. EditionMenuContext reports what the
 * cursor aims at through SetCursorSelectionFlags and then RefreshUI. The help bar rebuilds its
 * entries from those flags.
 */
using System.Collections.Generic;

using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Audio;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.Game;
using Drasario.Game;
using Drasario.GCU3.UI;
using Drasario.GCU3.UI.PerformanceShop;

using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public sealed class EditionMenu : IRefreshableEdgeBarsMenu<EditionMenuContext>
    {
        /// <summary>
        /// Help bar entry for lifting the aimed item. It is added by GetHelpBarElementUniqueIds
        /// only for a movable building or a docked vehicle.
        /// </summary>
        [SerializeField, UniqueIdLinker(typeof(HelpBarElement))] private UniqueId _liftItemTopBarItemUID = UniqueId.Invalid;
        
        private EditionSequence _editionSequence = null;
        private BuildingSelectionMenu _buildingSelectionMenu = null;

        /// <summary>
        /// Set by Show and by EditionMenuContext when the aimed object changes. It is read only
        /// when the help bar list is rebuilt.
        /// </summary>
        private CursorSelectionFlags _cursorSelectionFlags = CursorSelectionFlags.Building;
        private GameObject _gridGraphics = null;

        #region Methods
        protected override void OnDestroy()
        {
            // References are cleared before base teardown so the destroyed menu holds no sequence,
            // menu or grid object.
            _editionSequence = null;
            _buildingSelectionMenu = null;
            _gridGraphics = null;
            
            base.OnDestroy();
        }

        public void Initialize(EditionSequence editionSequence)
        {
            _editionSequence = editionSequence;
            // The sequence is prepared here, once per Initialize, so Show can later push it
            // without setting it up again.
            _editionSequence.InitBeforeStart();

            // If the container module is missing, the method returns here and the grid graphics
            // lookup below is skipped too.
            if (!BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.TryGetFirstModuleOfType(out GCU3.GameModes.PerformanceShop.PerformanceShopMenuContainerModule menuContainerModule))
            {
                IDrasarioLogger.LogError<GameTags.Module>(GetType().Name, "Couldn't retrieve PerformanceShopMenuContainermodule");
                return;
            }

            if (!menuContainerModule.PrefabInstance)
            {
                // The prefab is not built yet, so the assignment is deferred.
                // OnContainerInstantiated removes itself from this event, so it runs once.
                menuContainerModule.PrefabInstantiated += OnContainerInstantiated;
            }
            else
            {
                _buildingSelectionMenu = menuContainerModule.PrefabInstance.BuildingSelectionMenu;
            }
            
            // The grid graphics are looked up only on the first successful Initialize. Later calls
            // keep the cached object.
            if (!_gridGraphics)
            {
                if (!BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.TryGetFirstModuleOfType(out GCU3.GameModes.PerformanceShop.PerformanceShopGridGraphicsModule gridGraphicsModuleModule))
                {
                    IDrasarioLogger.LogError<GameTags.Module>(GetType().Name, $"Couldn't retrieve GridGraphics for {nameof(EditionMenu)}");
                    return;
                }

                _gridGraphics = gridGraphicsModuleModule.PrefabInstance.gameObject;
            }
        }

        public override void Show()
        {
            // The flags are reset before base.Show so any help bar refresh it triggers starts from
            // a plain building selection. Building without CanBeMoved adds no lift entry until the
            // cursor reports a target.
            _cursorSelectionFlags = CursorSelectionFlags.Building;
            base.Show();

            // The sequence is pushed only if an EditionSequence is not already on top. Showing the
            // menu again while editing therefore does not stack a second copy.
            if (PerformanceShopGameMode.Current.Sequencer.PeekSequence is not EditionSequence)
            {
                PerformanceShopGameMode.Current.Sequencer.PushSequence(_editionSequence);
            }
            PerformanceShopGameMode.Current.IsInEdtion = true;

            UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.OkCoach);
            _gridGraphics?.gameObject.SetActive(true);
        }

        public override void Hide()
        {
            // This mirrors Show: the edit flag and grid visibility are undone before the base
            // hides the menu.
            PerformanceShopGameMode.Current.IsInEdtion = false;
            _gridGraphics?.gameObject.SetActive(false);
            base.Hide();
        }

        public void RefreshUI()
        {
            RequestHelpBarRefresh();
        }

        public void RequestPopSequence()
        {
            _editionSequence.RequestPopSequence();
        }

        /// <summary>
        /// _buildingSelectionMenu must already be resolved by Initialize or by
        /// OnContainerInstantiated. It stays null until the container prefab exists.
        /// </summary>
        public void EnterBuildingSelection()
        {
            _buildingSelectionMenu.Initialize();
            _buildingSelectionMenu.Show();
        }

        /// <summary>
        /// The base entries come first. At most one lift entry follows. For example,
        /// Building|CanBeMoved adds it, Building alone does not, and Vehicle adds it whether or not
        /// CanBeMoved is set. Building is tested first, so Building|Vehicle follows the building
        /// rule.
        /// </summary>
        public override IReadOnlyList<UniqueId> GetHelpBarElementUniqueIds()
        {
            List<UniqueId> list = new List<UniqueId>();
            list.AddRange(base.GetHelpBarElementUniqueIds());

            if ((_cursorSelectionFlags & CursorSelectionFlags.Building) == CursorSelectionFlags.Building)
            {
                if ((_cursorSelectionFlags & CursorSelectionFlags.CanBeMoved) == CursorSelectionFlags.CanBeMoved)
                {
                    list.Add(_liftItemTopBarItemUID);
                }
            }
            else if ((_cursorSelectionFlags & CursorSelectionFlags.Vehicle) == CursorSelectionFlags.Vehicle)
            {
                list.Add(_liftItemTopBarItemUID);
            }

            return list;
        }

        public void SetCursorSelectionFlags(CursorSelectionFlags cursorSelectionFlags)
        {
            _cursorSelectionFlags = cursorSelectionFlags;
        }

        private void OnContainerInstantiated(Drasario.GCU3.UI.PerformanceShop.PerformanceShopMenuContainer container)
        {
            // The module is fetched again here instead of from the sender, because the handler has
            // to be removed from that module's event.
            if (!BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.TryGetFirstModuleOfType(out GCU3.GameModes.PerformanceShop.PerformanceShopMenuContainerModule menuContainerModule))
            {
                IDrasarioLogger.LogError<GameTags.Module>(GetType().Name, "Couldn't retrieve PerformanceShopMenuContainermodule");
                return;
            }

            menuContainerModule.PrefabInstantiated -= OnContainerInstantiated;
            _buildingSelectionMenu = menuContainerModule.PrefabInstance.BuildingSelectionMenu;
        }
        #endregion Methods
    }
}
