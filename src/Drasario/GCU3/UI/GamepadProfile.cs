/*
 * Shows exactly one gamepad profile object out of a serialized list and hides the rest.
 * GamepadScheme stores the chosen index in InitializeScheme, then walks every profile. It
 * activates the GameObject whose index matches and deactivates all the others. Each profile only
 * exposes its localized name.
 */
using System.Collections.Generic;

using Drasario.Common;
using Drasario.Core.Localization;

using UnityEngine;

namespace Drasario.GCU3.UI
{
    [Common.UseVisualElementsAttribute]
    public class GamepadProfile : MonoBehaviour
    {
        [SerializeField]
        private LocalizedString _profileName = new LocalizedString();

        /// <summary>
        /// Null-conditional: yields null when the serialized LocalizedString is null instead of
        /// throwing.
        /// </summary>
        public string ProfileName => _profileName?.Text;
    }

    public sealed class GamepadScheme : MonoBehaviour
    {
        #region Fields

        [SerializeField]
        private List<GamepadProfile> _profiles = new List<GamepadProfile>();

        /// <summary>
        /// Index into _profiles of the profile to show; set only by InitializeScheme.
        /// </summary>
        private int _gamepadProfile;

        #endregion

        #region Properties

        public List<GamepadProfile> GamepadProfiles => _profiles;

        #endregion

        #region Public Methods

        public void InitializeScheme(int gamepadProfile)
        {
            _gamepadProfile = gamepadProfile;
            // With 3 profiles and index 1, profile 1 is activated and profiles 0 and 2 are
            // deactivated; an index of -1 or 3 matches nothing, so all three end up hidden.
            RefreshProfiles();
        }

        #endregion

        #region Private Methods
        
        private void RefreshProfiles()
        {
            var count = _profiles.Count;

            for (int i = 0; i < count; i++)
            {
                if (i == _gamepadProfile)
                {
                    ShowProfile(i);
                }
                else
                {
                    HideProfile(i);
                }
            }
        }

        private void ShowProfile(int profileIndex)
        {
            if (profileIndex > _profiles.Count - 1)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>($"Could not show gamepad profile. Index {profileIndex} out of range {_profiles.Count}.", null);
                return;
            }

            _profiles[profileIndex].gameObject.SetActive(true);
        }

        private void HideProfile(int profileIndex)
        {
            if (profileIndex > _profiles.Count - 1)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>($"Could not hide gamepad profile. Index {profileIndex} out of range {_profiles.Count}.", null);
                return;
            }

            _profiles[profileIndex].gameObject.SetActive(false);
        }

        #endregion
    }
}
