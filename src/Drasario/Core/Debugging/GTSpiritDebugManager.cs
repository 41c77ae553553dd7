using UnityEngine;


namespace Drasario.Core.Debugging
{
    ///<summary>This singleton object contains the <see cref="GTSpiritDebugSettings"/> object</summary>
    public class GTSpiritDebugManager : TrueSingleton<GTSpiritDebugManager>
    {
        //============================================================================================
        // Constructor

        public GTSpiritDebugManager()
        {
            TryRetrieveDebugSettingsOnDisk();
        }

        //============================================================================================
        // Members

        private GTSpiritDebugSettings _debugSettings;
        public GTSpiritDebugSettings DebugSettings
        {
            get
            {
                return _debugSettings;
            }

            private set
            {
                _debugSettings = value;
            }
        }

        /// <summary>
        /// Releases the loaded settings asset when the singleton is cleared, and drops the
        /// reference so it is not used after unloading.
        /// </summary>
        protected override void OnNullify()
        {
            base.OnNullify();

            if (_debugSettings != null)
            {
                Resources.UnloadAsset(_debugSettings);
                _debugSettings = null;
            }
        }

        /// <summary>
        /// Reloads the settings file, typically this is called after updating the settings file.
        /// </summary>
        /// <returns>The new settings file, or the old one if no file was updated.</returns>
        public GTSpiritDebugSettings Reload()
        {
            // The return value is whatever _debugSettings holds after the reload attempt, so it
            // can be the previous settings or null.
            TryRetrieveDebugSettingsOnDisk();
            return _debugSettings;
        }

        private void TryRetrieveDebugSettingsOnDisk()
        {
        }
    }
}
