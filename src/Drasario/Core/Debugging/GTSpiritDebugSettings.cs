/*
 * A ScriptableObject asset of debug switches and tuning values, edited in the inspector and
 * grouped by Header attributes. Most values are read-only properties over serialized fields; some
 * booleans and every float also have setters so code can change them. Float setters clamp their
 * input: lerp coefficients go to 0..1 and the others to zero or above. Values typed in the
 * inspector go straight to the fields and skip that clamp. DeletePlayerPrefs calls
 * PlayerPrefsHelper.ResetAll and logs the result.
 */
using Drasario.Common;
using Drasario.Core.Savegame;
using UnityEngine;

using Logger = Drasario.Common.Logger;

namespace Drasario.Core.Debugging
{
	/// <summary>
	/// This class hold all the debug switches of the game.
	/// </summary>
    public class GTSpiritDebugSettings : ScriptableObject
    {
	    /// <summary>
	    /// Headers only label the inspector; they have no effect on the values.
	    /// </summary>
	    [Header("General Game")]
        [SerializeField]
        private bool _skipTutorial;
        /// <summary>
        /// Has a setter, unlike the other general switches, so code can change it as well as the
        /// inspector.
        /// </summary>
        public bool SkipTutorial
        {
            get { return _skipTutorial; }
            set { _skipTutorial = value; }
        }
        
        [SerializeField]
        private bool _noFirstTimes;
        public bool NoFirstTimes
        {
            get { return _noFirstTimes; }
            set { _noFirstTimes = value; }
        }

        [SerializeField]
        private bool _maxRealMoney;
        /// <summary>
        /// Read-only from code; only the inspector or serialized data set it.
        /// </summary>
        public bool MaxRealMoney => _maxRealMoney;

		[Tooltip("No fake simulation")]
		[SerializeField]
		private bool _noFakeSimulation = true;
		public bool NoFakeSimulation => _noFakeSimulation;

		[Tooltip("Has mass transfer bug ?")]
		[SerializeField]
		private bool _hasMassTransferBug = true;
		public bool HasMassTransferBug => _hasMassTransferBug;
		
		[Tooltip("Force inclusion of items that are not flagged available (Concerns parts/paints/decals/building ranks)")]
		[SerializeField]
		private bool _includeUnavailableItems;
		public bool IncludeUnavailableItems => _includeUnavailableItems;
		
		[Header("SaveController : NOT DEFINED ! Following parameters will be ignored.")]

		[Header("Network")]
			[Tooltip("Allow the game to be in offline mode. No error will be raised.")]
			[SerializeField]
			private bool _allowOfflineMode;
			public bool AllowOfflineMode => _allowOfflineMode;
			
			[Tooltip("Force the game to be in offline mode and ignore errors coming from missing network.")]
			[SerializeField]
			private bool _forceOfflineMode;
			/// <summary>
			/// Both network switches are read-only from code and start false.
			/// </summary>
			public bool ForceOfflineMode => _forceOfflineMode;
			
		/// <summary>
		/// Every field after this header, through the motion damper values, falls under Social in
		/// the inspector, since no later Header appears.
		/// </summary>
		[Header("Social")]
			[Tooltip("Enable Facebook in the editor.")]
			[SerializeField]
			private bool _enableFacebookInEditor;
			public bool EnableFacebookInEditor => _enableFacebookInEditor;
			
			[SerializeField]
			private bool _saveLocalGhosts;
			/// <summary>
			/// The save and load ghost flags are independent; nothing here ties one to the other.
			/// </summary>
			public bool SaveLocalGhosts => _saveLocalGhosts;
						
			[Tooltip("Load only local ghosts")]
			[SerializeField]
			private bool _loadLocalGhosts;
			public bool LoadLocalGhosts => _loadLocalGhosts;
			
			[Tooltip("Use ghosts for TimeAttack even in solo event.")]
			[SerializeField]
			private bool _forceGhostsInTimeAttack;
			public bool ForceGhostsInTimeAttack => _forceGhostsInTimeAttack;
			
			[Tooltip("When true, the races will directly start in replay mode.")]
			[SerializeField]
			private bool _forceRaceReplay;
			public bool ForceRaceReplay => _forceRaceReplay;
			
			[SerializeField]
			private bool _unlimitedRewinds;
			public bool UnlimitedRewinds => _unlimitedRewinds;
			
			[Tooltip("If true, when racing in a derby, we'll use cars from the player's profile instead of generated ones. Order is defined by the performance shop dock. The greater Z, then X on the grid, the best starting position.")]
			[SerializeField]
			private bool _replaceDerbyOpponentsWithSelfVehicles;
			/// <summary>
			/// Both replacement switches are read-only and default to false.
			/// </summary>
			public bool ReplaceDerbyOpponentsWithSelfVehicles => _replaceDerbyOpponentsWithSelfVehicles;
			
			[Tooltip("If true, when racing in a multiplayer event, we'll use cars from the player's profile instead of players' ghosts. Physics are still taken from the ghost, which will result in inaccurate physics. Order is defined by the performance shop dock. The greater Z, then X on the grid, the best starting position.")]
			[SerializeField]
			private bool _replaceMultiplayerGhostsWithSelfVehicles;
			public bool ReplaceMultiplayerGhostsWithSelfVehicles => _replaceMultiplayerGhostsWithSelfVehicles;
		
			[Tooltip("No back on track")]
			[SerializeField]
			private bool _noBackOnTrack;
			public bool NoBackOnTrack => _noBackOnTrack;
			
			[Tooltip("No vehicle visibility management")]
			[SerializeField]
			private bool _noVehicleVisibilityManagement;
			public bool NoVehicleVisibilityManagement => _noVehicleVisibilityManagement;
			
			[Tooltip("No wrong way")]
			[SerializeField]
			private bool _noWrongWay;
			public bool NoWrongWay => _noWrongWay;
		
			[Tooltip("Has mass transfer bug only in data extractor ?")]
			[SerializeField]
			private bool _hasMassTransferBugOnlyInDataExtractor;
			/// <summary>
			/// Separate from HasMassTransferBug and defaulting to false, whereas that one defaults
			/// to true.
			/// </summary>
			public bool HasMassTransferBugOnlyInDataExtractor => _hasMassTransferBugOnlyInDataExtractor;

			[Tooltip("AR Debug Enabled ?")]
			[SerializeField]
			private bool _enableDebugAR;
			/// <summary>
			/// The property name differs from the field: DebugAREnabled reads _enableDebugAR.
			/// </summary>
			public bool DebugAREnabled => _enableDebugAR;
			
			[Tooltip("Load FIA Data")]
			[SerializeField]
			private bool _loadFIAData;

			/// <summary>
			/// From here on, each boolean also has a setter that stores the value unchanged.
			/// </summary>
			public bool LoadFIAData
			{
				get => _loadFIAData;

				set => _loadFIAData = value;
			}

			[Tooltip("Allow Start MiniGame")]
			[SerializeField]
			private bool _allowStartMiniGame = true;

			/// <summary>
			/// Defaults to true.
			/// </summary>
			public bool AllowStartMiniGame
			{
				get => _allowStartMiniGame;

				set => _allowStartMiniGame = value;
			}

			[Tooltip("Force racing line analyzer to stay on main racing line.")]
			[SerializeField]
			private bool _stayOnMainRacingLine;

			public bool StayOnMainRacingLine
			{
				get => _stayOnMainRacingLine;

				set => _stayOnMainRacingLine = value;
			}

			[Tooltip("Display AI PI in duel mode")]
			[SerializeField]
			private bool _displayDuelAiPi;
			
			/// <summary>
			/// The duel display switches all start false and can be set from code.
			/// </summary>
			public bool DisplayDuelAiPi
			{
				get => _displayDuelAiPi;
				
				set => _displayDuelAiPi = value;
			}
			
			[Tooltip("Display safety rating in duel mode")]
			[SerializeField]
			private bool _displaySafetyRatingInDuelMode;
			
			public bool DisplaySafetyRatingInDuelMode
			{
				get => _displaySafetyRatingInDuelMode;
				
				set => _displaySafetyRatingInDuelMode = value;
			}
		
			[Tooltip("Opponent mass coefficient")]
			[SerializeField]
			private float _opponentMassCoefficient = 1.0f;

			/// <summary>
			/// Example: setting -0.5 stores 0, while 2.5 is kept; there is no upper bound.
			/// </summary>
			public float OpponentMassCoefficient
			{
				get => _opponentMassCoefficient;

				set => _opponentMassCoefficient = Mathf.Max(0.0f, value);
			}
			
			[Tooltip("Opponent mass coefficient in duel mode")]
			[SerializeField]
			private float _controlledRemotelyOpponentMassCoefficient = 1.0f;

			/// <summary>
			/// Kept apart from OpponentMassCoefficient but clamped the same way, at zero or above.
			/// </summary>
			public float ControlledRemotelyOpponentMassCoefficient
			{
				get => _controlledRemotelyOpponentMassCoefficient;

				set => _controlledRemotelyOpponentMassCoefficient = Mathf.Max(0.0f, value);
			}
			
			[Tooltip("Position lerp coefficient")]
			[SerializeField]
			private float _positionLerpCoefficient = 0.01f;

			/// <summary>
			/// Clamp01 example: 1.5 stores 1, -0.2 stores 0, and 0.3 is kept.
			/// </summary>
			public float PositionLerpCoefficient
			{
				get => _positionLerpCoefficient;

				set => _positionLerpCoefficient = Mathf.Clamp01(value);
			}
			
			[Tooltip("Position lerp coefficient in duel mode")]
			[SerializeField]
			private float _controlledRemotelyPositionLerpCoefficient = 0.01f;

			public float ControlledRemotelyPositionLerpCoefficient
			{
				get => _controlledRemotelyPositionLerpCoefficient;

				// Same Clamp01 rule as PositionLerpCoefficient, on its own value.
				set => _controlledRemotelyPositionLerpCoefficient = Mathf.Clamp01(value);
			}
			
			[Tooltip("Rotation lerp coefficient")]
			[SerializeField]
			private float _rotationLerpCoefficient = 0.01f;

			public float RotationLerpCoefficient
			{
				get => _rotationLerpCoefficient;

				set => _rotationLerpCoefficient = Mathf.Clamp01(value);
			}
			
			[Tooltip("Rotation lerp coefficient in duel mode")]
			[SerializeField]
			private float _controlledRemotelyRotationLerpCoefficient = 0.8f;

			public float ControlledRemotelyRotationLerpCoefficient
			{
				get => _controlledRemotelyRotationLerpCoefficient;

				set => _controlledRemotelyRotationLerpCoefficient = Mathf.Clamp01(value);
			}
		
			[Tooltip("Display network data in duel mode")]
			[SerializeField]
			private bool _displayNetworkDataInDuelMode;
			
			public bool DisplayNetworkDataInDuelMode
			{
				get => _displayNetworkDataInDuelMode;
				
				set => _displayNetworkDataInDuelMode = value;
			}
			
			[Tooltip("Only synchronize the rival in duel mode")]
			[SerializeField]
			private bool _onlySynchronizeRivalInDuelMode;
			
			public bool OnlySynchronizeRivalInDuelMode
			{
				get => _onlySynchronizeRivalInDuelMode;
				
				set => _onlySynchronizeRivalInDuelMode = value;
			}
			
			[Tooltip("Motion damper position lerp coefficient in duel mode")]
			[SerializeField]
			private float _motionDamperPositionLerpCoefficient = 0.8f;

			public float MotionDamperPositionLerpCoefficient
			{
				get => _motionDamperPositionLerpCoefficient;

				set => _motionDamperPositionLerpCoefficient = Mathf.Clamp01(value);
			}
			
			[Tooltip("Motion damper rotation lerp coefficient in duel mode")]
			[SerializeField]
			private float _motionDamperRotationLerpCoefficient = 0.2f;

			public float MotionDamperRotationLerpCoefficient
			{
				get => _motionDamperRotationLerpCoefficient;

				set => _motionDamperRotationLerpCoefficient = Mathf.Clamp01(value);
			}
			
			[Tooltip("Motion damper correction delta time in duel mode")]
			[SerializeField]
			private float _motionDamperCorrectionDeltaTime = 0.1f;

			/// <summary>
			/// Unlike the coefficients, only the lower bound is kept: negative input becomes 0, and
			/// the default is 0.1.
			/// </summary>
			public float MotionDamperCorrectionDeltaTime
			{
				get => _motionDamperCorrectionDeltaTime;

				set => _motionDamperCorrectionDeltaTime = Mathf.Max(0.0f, value);
			}
		
		[ShowMethod]
		public void DeletePlayerPrefs()
        {
            // Runs at once when called and asks for no confirmation; the log line uses this type's
            // name as its tag.
            PlayerPrefsHelper.ResetAll();
            Logger.Log(GetType().Name, "Player prefs has been deleted.");
        }
    }
}
