/*
 * Watches purchases made through the car dealer station menu and unlocks when a cost entry in the
 * configured currency reaches the required amount. The constructor subscribes to game mode starts.
 * Each start looks up the mode's dealer menu container module, then either hooks CarBought on its
 * existing prefab or waits for the prefab to be instantiated and hooks it then. Unlocking or
 * disposing detaches all three subscriptions, and each detach checks its source first, so it can
 * run before anything was hooked.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.GCU3.Game;
using Drasario.GCU3.GameModes;
using Drasario.GCU3.UI.CarDealer;
using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
    /// <summary>
    /// Unlocks when a car is bought for at least the required price in a chosen currency.
    /// </summary>
    internal sealed class LuxuryCarAchievement : IAchievementAgent
    {
        private LuxuryCarAchievementParameters _luxuryCarAchievementParameters;
        /// <summary>
        /// Set by TryGetFirstModuleOfType at each game mode start and kept so PrefabInstantiated
        /// can be unsubscribed later.
        /// </summary>
        private CarDealerMenuContainerModule _carDealerMenuContainerModule;
        /// <summary>
        /// The menu whose CarBought event is currently hooked.
        /// </summary>
        private CarDealerStationMenu _carDealerStationMenu;

        public LuxuryCarAchievement(LuxuryCarAchievementParameters luxuryCarAchievementParameters) : base(luxuryCarAchievementParameters)
        {
            _luxuryCarAchievementParameters = luxuryCarAchievementParameters;
            // The car dealer menu belongs to a game mode, so the lookup is repeated at each game
            // mode start.
            GameModeManager.Instance.GameModeStarted += OnGameModeStarted;
        }

        public override void Dispose()
        {
            // These are the same three detaches as on unlock, repeated for an achievement that was
            // never unlocked; removing a handler that is not attached leaves a C# event unchanged.
            UnregisterGameModeStartEvent();
            UnregisterCarDealerMenuInstantiatedEvent();
            UnregisterCarBoughtEvent();
            _luxuryCarAchievementParameters = null;
            _carDealerMenuContainerModule = null;
            _carDealerStationMenu = null;
            
            base.Dispose();
        }
        
        /// <summary>
        /// Once unlocked, no later purchase matters, so every handler is detached; the references
        /// stay set until Dispose clears them.
        /// </summary>
        protected override void OnAchievementUnlocked()
        {
            base.OnAchievementUnlocked();
            UnregisterGameModeStartEvent();
            UnregisterCarDealerMenuInstantiatedEvent();
            UnregisterCarBoughtEvent();
        }

        private void UnregisterGameModeStartEvent()
        {
            // HasInstance is checked before Instance so that unregistering does not depend on the
            // manager still existing.
            if (GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
            }
        }

        private void UnregisterCarDealerMenuInstantiatedEvent()
        {
            if (_carDealerMenuContainerModule != null)
            {
                _carDealerMenuContainerModule.PrefabInstantiated -= OnCarDealerMenuContainerInstantiated;
            }
        }
        
        private void UnregisterCarBoughtEvent()
        {
            if (_carDealerStationMenu != null)
            {
                _carDealerStationMenu.CarBought -= OnCarBought;
            }
        }

        /// <summary>
        /// If the dealer menu prefab already exists, this hooks CarBought at once; otherwise it
        /// waits for the prefab to be instantiated and hooks it then.
        /// </summary>
        private void RetrieveCarDealerStationMenu(IGameMode mode)
        {
            if (mode.TryGetFirstModuleOfType(out _carDealerMenuContainerModule))
            {
                // A non-null PrefabInstance means the menu is already built and CarBought can be
                // hooked right away.
                if (_carDealerMenuContainerModule.PrefabInstance != null)
                {
                    _carDealerStationMenu = _carDealerMenuContainerModule.PrefabInstance.CarDealerStationMenu;
                    _carDealerStationMenu.CarBought += OnCarBought;
                }
                else
                {
                    _carDealerMenuContainerModule.PrefabInstantiated += OnCarDealerMenuContainerInstantiated;
                }
            }
        }

        /// <summary>
        /// Only cost entries in the configured currency are compared; a car priced only in other
        /// currencies never qualifies. The minimum is inclusive.
        /// </summary>
        private bool EvaluatePriceCondition(GCU3Currency[] costCurrencies)
        {
            int currencyCount = costCurrencies.Length;
            for (int currencyIndex = 0; currencyIndex < currencyCount; currencyIndex++)
            {
                GCU3Currency costCurrency = costCurrencies[currencyIndex];
                // For example, with a required cost of 500, an entry of 300 in another currency is
                // skipped and an entry of 500 in the configured currency returns true.
                if (costCurrency.CurrencyTypeId != _luxuryCarAchievementParameters.CurrencyTypeId)
                {
                    continue;
                }

                int costAmountInCredits = costCurrency.Credits;
                int requiredCarCostInCredits = _luxuryCarAchievementParameters.RequiredCarCost;
                IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.LuxuryCarAchievementTag>(GetType().Name, 
                    $"Buying a car which costs {costAmountInCredits} credits. The required cost is {requiredCarCostInCredits}.");

                if (costAmountInCredits >= requiredCarCostInCredits)
                {
                    return true;
                }
            }

            // Also reached when costCurrencies is empty.
            return false;
        }

        private void OnGameModeStarted(IGameMode mode)
        {
            RetrieveCarDealerStationMenu(mode);
        }

        /// <summary>
        /// Receives the built container and hooks the same CarBought handler as the immediate path.
        /// </summary>
        private void OnCarDealerMenuContainerInstantiated(CarDealerMenuContainer carDealerMenuContainerPrefab)
        {
            _carDealerStationMenu = carDealerMenuContainerPrefab.CarDealerStationMenu;
            _carDealerStationMenu.CarBought += OnCarBought;
        }

        /// <summary>
        /// The bought actor is not used; only the cost entries decide.
        /// </summary>
        private void OnCarBought(VehicleActor actor, GCU3Currency[] costCurrencies)
        {
            if (EvaluatePriceCondition(costCurrencies))
            {
                UnlockAchievement();
            }
        }
    }
}
