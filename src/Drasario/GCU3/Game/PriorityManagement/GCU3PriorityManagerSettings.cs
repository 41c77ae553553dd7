/*
 * ScriptableObject asset that holds one PriorityParameters for each game flow step, such as
 * onboarding, loading a race, showing end-race menus, the credits, the store, or the title screen
 * and graphics mode screens. Each property returns its serialized field read-only. A
 * PriorityParameters is the context and element id pair that a PriorityRequest carries.
 * PriorityManagerSettings turns that pair into indices to rank the request, so what matters for
 * each step is which context and element ids it names in the inspector.
 */
using Drasario.Core;
using UnityEngine;

namespace Drasario.GCU3.Game.PriorityManagement
{
    [Common.UseVisualElementsAttribute]
    public class GCU3PriorityManagerSettings : ScriptableObject
    {
        /// <summary>
        /// Each field is edited in the inspector. Its ids must match entries in
        /// PriorityManagerSettings, or the request is ranked last.
        /// </summary>
        [SerializeField]
        PriorityParameters _onBoardingPriorityParameters;
        [SerializeField]
        PriorityParameters _loadRacePriorityParameters;
        [SerializeField]
        PriorityParameters _showEndRaceMenusPriorityParameters;
        [SerializeField]
        PriorityParameters _goToNextChapterPriorityParameters;
        [SerializeField]
        PriorityParameters _startRaceIntroCinematicPriorityParameters;
        [SerializeField]
        PriorityParameters _startRaceCountdownPriorityParameters;
        [SerializeField]
        PriorityParameters _creditsPriorityParameters;
        [SerializeField]
        PriorityParameters _goBackToPerfShopPriorityParameters;
        [SerializeField]
        PriorityParameters _goBackToTitleScreenPriorityParameters;
        [SerializeField]
        PriorityParameters _showStoreContentPriorityParameters;
        [SerializeField]
        PriorityParameters _showCGUPriorityParameters;
        [SerializeField]
        PriorityParameters _showMyDorvoliaPriorityParameters;
        [SerializeField]
        PriorityParameters _showTitleScreenStartGamePriorityParameters;
        [SerializeField]
        PriorityParameters _showTitleScreenHDRPriorityParameters;
        [SerializeField]
        PriorityParameters _showGraphicsModeSelectionPriorityParameters;
    
        /// <summary>
        /// The properties hand out the shared serialized instance. PriorityParameters exposes no
        /// setters, so callers cannot change it through them.
        /// </summary>
        public PriorityParameters OnBoardingPriorityParameters => _onBoardingPriorityParameters;
        public PriorityParameters LoadRacePriorityParameters => _loadRacePriorityParameters;
        public PriorityParameters ShowEndRaceMenusPriorityParameters => _showEndRaceMenusPriorityParameters;
        public PriorityParameters GoToNextChapterPriorityParameters => _goToNextChapterPriorityParameters;
        public PriorityParameters StartRaceIntroCinematicPriorityParameters => _startRaceIntroCinematicPriorityParameters;
        public PriorityParameters StartRaceCountdownPriorityParameters => _startRaceCountdownPriorityParameters;
        public PriorityParameters CreditsPriorityParameters => _creditsPriorityParameters;
        public PriorityParameters GoBackToPerfShopPriorityParameters => _goBackToPerfShopPriorityParameters;
        public PriorityParameters GoBackToTitleScreenPriorityParameters => _goBackToTitleScreenPriorityParameters;
        public PriorityParameters ShowStoreContentPriorityParameters => _showStoreContentPriorityParameters;
        public PriorityParameters ShowCGUPriorityParameters => _showCGUPriorityParameters;
        public PriorityParameters ShowMyDorvoliaPriorityParameters => _showMyDorvoliaPriorityParameters;
        public PriorityParameters ShowTitleScreenStartGamePriorityParameters => _showTitleScreenStartGamePriorityParameters;
        public PriorityParameters ShowTitleScreenHDRPriorityParameters => _showTitleScreenHDRPriorityParameters;
        public PriorityParameters ShowGraphicsModeSelectionPriorityParameters => _showGraphicsModeSelectionPriorityParameters;
    }
}
