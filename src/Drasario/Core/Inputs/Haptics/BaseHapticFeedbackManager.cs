using Drasario.Core.Inputs.Haptics.Internal;
using UnityEngine;

namespace Drasario.Core.Inputs.Haptics
{
    /// <summary>
    /// Base of the scene's haptic feedback manager: one live instance, the platform backend that
    /// plays the effects, the player's saved on/off choice and a pause state. This build has no
    /// platform backend (the phones' native haptics), so haptics are never supported here.
    /// </summary>
    public abstract class BaseHapticFeedbackManager : MonoBehaviour
    {
        private const string ENABLED_PREFS_KEY = "HapticFeedbackEnabled";

        private static BaseHapticFeedbackManager _instance;

        private IHapticFeedbackManager _backend;

        public static BaseHapticFeedbackManager Instance => _instance;
        public static bool HasInstance => _instance != null;

        public bool AreHapticsSupported { get; private set; }
        public bool AreHapticsEnabled { get; set; }
        public bool AreHapticsInitialized { get; private set; }
        public bool IsPaused { get; set; }

        protected virtual void Awake()
        {
            _instance = this;
        }

        protected virtual void Start()
        {
            Init();
        }

        protected virtual void OnDestroy()
        {
            if (AreHapticsInitialized)
            {
                _backend.Delete();
                AreHapticsInitialized = false;
            }
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Decides support, restores the saved choice and starts the backend when supported.
        /// </summary>
        protected virtual void Init()
        {
            AreHapticsSupported = CheckHapticFeedbackSupport();
            AreHapticsEnabled = AreHapticsSupported && GetSavedEnableState();
            AreHapticsInitialized = AreHapticsSupported && _backend.Initialize();
        }

        protected abstract bool CheckHapticFeedbackSupport();

        protected bool IsHapticFeedbackSupported(IHapticFeedbackConfiguration configuration)
        {
            return _backend != null && _backend.IsHapticFeedbackSupported(configuration);
        }

        /// <summary>
        /// The player's choice as saved in the preferences; on when never saved.
        /// </summary>
        public bool GetSavedEnableState()
        {
            return PlayerPrefs.GetInt(ENABLED_PREFS_KEY, 1) != 0;
        }

        protected void PlayOneShotFeedback(HapticTypes type)
        {
            if (AreHapticsInitialized && AreHapticsEnabled && !IsPaused)
            {
                _backend.Haptic(type);
            }
        }

        /// <summary>
        /// The backend plays effects by type only, so the duration and intensity do not change it.
        /// </summary>
        protected void PlayOverTimeFeedback(HapticTypes type, float duration, float intensity)
        {
            PlayOneShotFeedback(type);
        }
    }
}
