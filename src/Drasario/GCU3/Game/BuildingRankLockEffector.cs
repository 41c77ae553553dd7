/*
 * Keeps a building locked behind its current rank's lock conditions until it is unlocked, sitting
 * below the building it locks in the hierarchy. Start finds the IBuilding among the parents,
 * registers this component as a selection and placement preventer, follows the building's bounds
 * changes, and puts an incentive icon on the performance shop menu. If no building or no lock
 * conditions are found, it unlocks at once. Unlock lifts the preventers, raises UnlockingFinished,
 * records the rank as unlocked in the building's save data and destroys this object. The State
 * field is meant to move from Locked through Unlocking to Unlocked, and UnlockFinished only
 * unlocks from Unlocking.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Audio;
using Drasario.Core.Inputs;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.GCU3.Tools;
using Drasario.GCU3.UI;
using Drasario.UI.PerformanceShop;
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using Logger = Drasario.Common.Logger;

namespace Drasario.GCU3.Game
{
    public class BuildingRankLockEffector : MonoBehaviour
    {
        public TextMeshProUGUI TextRequirements { get => _textRequirements; set => _textRequirements = value; }
        public bool CapRequirementsWhenMet { get => _capRequirementsWhenMet; set => _capRequirementsWhenMet = value; }
        public bool PreventBuildingSelection { get => _preventBuildingSelection; set => _preventBuildingSelection = value; }
        public bool PreventBuildingPlacement { get => _preventBuildingPlacement; set => _preventBuildingPlacement = value; }
        public Canvas RotatingCanvas { get => _rotatingCanvas; set => _rotatingCanvas = value; }
        public bool CheckConditionForUnlock { get => _checkConditionForUnlock; set => _checkConditionForUnlock = value; }

        [HideInInspector]
        public UnityEvent UnlockingSucceeded => _unlockingSucceeded;

        [HideInInspector]
        public UnityEvent UnlockingFailed => _unlockingFailed;

        [HideInInspector]
        public UnityEvent UnlockingFinished => _unlockingFinished;


        /// <summary>
        /// These serialized flags default to true, so a new effector blocks both selection and
        /// placement unless they are turned off on the prefab.
        /// </summary>
        [SerializeField,HideInInspector]
        private bool _capRequirementsWhenMet = true;
        [SerializeField,HideInInspector]
        private bool _preventBuildingSelection = true;
        [SerializeField,HideInInspector]
        private bool _preventBuildingPlacement = true;
        [SerializeField]
        private UnityEvent _unlockingSucceeded = new UnityEvent();
        [SerializeField]
        private UnityEvent _unlockingFailed = new UnityEvent();
        [SerializeField]
        private UnityEvent _unlockingFinished = new UnityEvent();


        [SerializeField, HideInInspector]
        private TextMeshProUGUI _textRequirements;
        [SerializeField, HideInInspector]
        private Canvas _rotatingCanvas;

        /// <summary>
        /// Resolved in Start from the parents and cleared in OnDestroy; null means there is nothing
        /// to release.
        /// </summary>
        private IBuilding _lockedBuilding;
        private StringBuilder _builder = new StringBuilder();
        private BuildingBlueprintRankLock _lockConditions;
        private Quaternion _uiBaseLocalRotation;
        private List<System.Type> _forbiddenMenuContextList = new List<System.Type>();
        private bool _checkConditionForUnlock = true;
        /// <summary>
        /// Name of the child searched for recursively under this object to anchor the incentive
        /// icon; this object's own transform is used when no such child exists.
        /// </summary>
        private readonly string _incentiveTargetName = "IncentiveTarget";


        private enum State
        {
            Locked,
            Unlocking,
            Unlocked,
        }
        /// <summary>
        /// Starts as Locked. Unlock sets it to Unlocked before anything else, and UnlockFinished
        /// only logs a warning unless it reads Unlocking.
        /// </summary>
        State _internalState = State.Locked;
        private void Start()
        {
            if (RotatingCanvas != null)
            {
                // Stored before anything else so that TryCompensateUIRotation can reapply this
                // starting rotation each time the building's bounds change.
                _uiBaseLocalRotation = RotatingCanvas.transform.localRotation;
            }

            _lockedBuilding = GetComponentInParent<IBuilding>();
            if(_lockedBuilding == null)
            {
                Logger.LogWarning(this.GetType().Name, "No building in the ascending hierarchy, that is weird !");
                // With no building there is nothing to lock, so the effector unlocks itself;
                // Unlock's null branch only raises UnlockingFinished and destroys this object.
                Unlock();
                return;
            }

            // Selection is only blocked when the input manager reports no main device, while
            // OnDestroy removes the selection preventer either way.
            if (PreventBuildingSelection && !InputManager.Instance.HasMainDevice)
            {
                _lockedBuilding.AddSelectionPreventer(this);
            }
            if (PreventBuildingPlacement)
            {
                _lockedBuilding.AddPlacementPreventer(this);
            }

            // Unsubscribed in OnDestroy, which also runs when Unlock destroys this object.
            _lockedBuilding.BoundsRefreshed += OnBoundsRefreshed;
            _lockConditions = _lockedBuilding.ProfileRankCommon.LockConditions;
            _forbiddenMenuContextList = CreateForbiddenMenuContextList();


            // Checked after the preventers are added, so the Unlock call here is what removes them
            // again.
            if (_lockConditions == null)
            {
                Logger.LogWarning(this.GetType().Name, "No lock conditions in the current rank, look for an error !");
                Unlock();
                return;
            }

            RefreshUI();
            TryCompensateUIRotation();


            // create the incentive UI icon in the closeup
            CreateIncentiveUIIfPossible(_forbiddenMenuContextList);
        }

        private List<Type> CreateForbiddenMenuContextList()
        {
            List<Type> forbiddenMenuContextList = new List<Type>();
            forbiddenMenuContextList.Add(typeof(MenuContextBuildingCloseUp));

            return forbiddenMenuContextList;
        }

        /// <summary>
        /// Returns without an icon when Start found no building. Otherwise the icon goes on the
        /// current performance shop menu, so PerformanceShopGameMode.Current must be set by then.
        /// </summary>
        public void CreateIncentiveUIIfPossible(List<System.Type> forbiddenContextList)
        {
            if(_lockedBuilding == null)
            {
                return;
            }

            Transform target = this.transform.FindChildRecursively(_incentiveTargetName);

            if(target == null)
            {
                target = this.transform;
            }

            PerformanceShopGameMode.Current.LegacyPerformanceShopMenu.AddIcon(LegacyUIPerfShopGauthIconMenu.PerfShopIconType.Incentive, target);
        }

        private void OnDestroy()
        {
            if (_lockedBuilding != null)
            {
                _lockedBuilding.RemoveSelectionPreventer(this);
                _lockedBuilding.RemovePlacementPreventer(this);
                _lockedBuilding.BoundsRefreshed -= OnBoundsRefreshed;
            }
            _lockedBuilding = null;
            _lockConditions = null;
            _forbiddenMenuContextList.Clear();
        }

        /// <summary>
        /// Returns silently unless the current game mode grants UnlockBuildingRanks and the menu
        /// context check passes; a state other than Locked is only logged.
        /// </summary>
        public void TryUnlock()
        {
            if (!PerformanceShopGameMode.Current.HasPermissions(PermissionFlags.UnlockBuildingRanks))
            {
                return;
            }

            if (!IsAllMenuContextsAllowed())
            {
                return;
            }

            if (_internalState != State.Locked)
            {
                Logger.LogWarning(this.GetType().Name, $"TryUnlock called but the current state is {_internalState}. That shouldn't be possible !");
            }
        }

        /// <summary>
        /// Only an effector in the Unlocking state is unlocked. Any other state is logged as a
        /// warning and left unchanged, and without the UnlockBuildingRanks permission nothing
        /// happens.
        /// </summary>
        public void UnlockFinished()
        {
            if (!PerformanceShopGameMode.Current.HasPermissions(PermissionFlags.UnlockBuildingRanks))
            {
                return;
            }

            switch (_internalState)
            {
                case State.Unlocking:
                    Unlock();
                    break;
                default:
                    Logger.LogWarning(this.GetType().Name, $"UnlockFinished called but the current state is {this._internalState}. That shouldn't be possible !");
                    break;
            }
        }

        private void Unlock()
        {
            // The state is set first, so it already reads Unlocked when UnlockingFinished
            // listeners run.
            this._internalState = State.Unlocked;
            if (_lockedBuilding == null)
            {
                _unlockingFinished.Invoke();
                Destroy(this.gameObject);
                return;
            }
            if (PreventBuildingSelection)
            {
                _lockedBuilding.RemoveSelectionPreventer(this);
            }
            if (PreventBuildingPlacement)
            {
                _lockedBuilding.RemovePlacementPreventer(this);
            }

            _unlockingFinished.Invoke();
            // Records the rank in the building's save data under its current ProfileRankCommon id,
            // after listeners have been notified.
            _lockedBuilding.BuildingSaveData.SetRankUnlocked(_lockedBuilding.ProfileRankCommon.UniqueId);
            // Destroying the game object triggers OnDestroy, which removes both preventers and the
            // bounds handler whatever the flags skipped here.
            Destroy(this.gameObject);
        }

        private void RefreshUI()
        {
            bool isGameInMode = PerformanceShopGameMode.Current != null;

            // Does nothing outside a performance shop game mode or when no requirements text is
            // assigned.
            if (!isGameInMode || _textRequirements == null)
            {
                return;
            }

            _builder.Length = 0;
            _textRequirements.text = _builder.ToString();
            _builder.Length = 0;
        }

        private void TryCompensateUIRotation()
        {
            if (RotatingCanvas != null)
            {
                // Assigns the stored starting local rotation as the canvas's world rotation, so
                // the canvas keeps that orientation however the building under it is turned.
                RotatingCanvas.transform.rotation = _uiBaseLocalRotation;
            }
        }

        private bool IsAllMenuContextsAllowed()
        {
            return true;
        }

        private void OnPlayerWalletChanged(float dollarCoins, float goldCoins, float ticketCoins, float rewinds, float lotteryTickets, bool silent)
        {
            RefreshUI();
        }

        private void OnBoundsRefreshed(Bounds oldBounds, Bounds newBounds)
        {
            TryCompensateUIRotation();
        }
    }
}
