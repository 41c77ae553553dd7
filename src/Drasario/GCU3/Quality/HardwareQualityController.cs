/*
 * Picks one contextual quality tag from the platform the app runs on and hands it to the quality
 * manager's toggle callback. Register maps Application.platform to a HardwareType and looks that
 * type up in the serialized _platformTags table. It then calls the handler once, with the found
 * tag and this controller. A type with no entry falls back to _defaultTag.
 */
using Drasario.Common;
using Drasario.Common.Quality;
using UnityEngine;

namespace Drasario.GCU3.Quality
{
    [UseVisualElements]
    public class HardwareQualityController : QualityController
    {
        /// <summary>
        /// Serialized pair linking one hardware type to the tag toggled on it; several pairs may
        /// share a type, but only the first is read.
        /// </summary>
        [System.Serializable]
        public struct HardwareTag
        {
            public HardwareType hardwareType;
            public ContextualTag tag;
        }

        public enum HardwareType
        {
            // Nintendo
            SwitchHandheld,
            SwitchDocked,
            Switch2Handheld,
            Switch2Docked,

            // Microsoft
            XboxOne,
            XboxOneS,
            XboxOneX,
            XboxSeriesS,
            XboxSeriesX,

            // Sony Playstation
            PS4,
            PS4Pro,
            PS5WithPS4App,
            PS5,
            PS5Pro,

            MacOS,
            AppleTV,
            IOS,
            Android,
            WebGL,
            Linux,
            Windows
        }

        [SerializeField]
        [Tooltip("Tags toggled for each platform.")]
        HardwareTag[] _platformTags;

        [SerializeField][Tooltip("Default tag.")]
        ContextualTag _defaultTag;

        public override void Register(QualityManager.TagToggledEventHandler tagToggledEventHandler)
        {
            var contextualTag = GetContextualTag(tagToggledEventHandler);
            tagToggledEventHandler(contextualTag, this);
        }

        /// <summary>
        /// Linear scan in array order; the first entry with a matching type wins, so later
        /// duplicates are never returned.
        /// </summary>
        ContextualTag GetContextualTag(HardwareType hardwareType)
        {
            for (int i = 0; i < _platformTags.Length; i++)
            {
                if (_platformTags[i].hardwareType != hardwareType)
                    continue;
                
                return _platformTags[i].tag;
            }

            return _defaultTag;
        }

        /// <summary>
        /// Returns only a subset of HardwareType: Switch always gives SwitchDocked, Xbox Series
        /// gives XboxSeriesS, and PS5 gives PS5. Entries for the remaining types, such as handheld,
        /// Pro, One X or Switch2, are never selected through this path.
        /// </summary>
        HardwareType GetHardwareTypeFromRuntimePlatform()
        {
	        switch (Application.platform)
	        {
		        // Standalones
		        case RuntimePlatform.OSXPlayer:
		        case RuntimePlatform.OSXEditor:
			        return HardwareType.MacOS;
		        case RuntimePlatform.LinuxPlayer:
		        case RuntimePlatform.LinuxEditor:
			        return HardwareType.Linux;
		        // Editor platforms map like their players, so running in the Windows editor picks
		        // the Windows entry.
		        case RuntimePlatform.WindowsEditor:
		        case RuntimePlatform.WindowsPlayer:
		        case RuntimePlatform.WSAPlayerX86:
		        case RuntimePlatform.WSAPlayerX64:
		        case RuntimePlatform.WSAPlayerARM:
			        return HardwareType.Windows;

		        // PlayStation
		        case RuntimePlatform.PS4:
			        return HardwareType.PS4;
		        case RuntimePlatform.PS5:
			        return HardwareType.PS5;

		        // Nintendo platforms

		        case RuntimePlatform.Switch:
			        return HardwareType.SwitchDocked;

		        // Xbox

		        case RuntimePlatform.XboxOne:
		        case RuntimePlatform.GameCoreXboxOne:
			        return HardwareType.XboxOne;

		        case RuntimePlatform.GameCoreXboxSeries:
			        return HardwareType.XboxSeriesS;

		        // Mobile
		        case RuntimePlatform.Android:
			        return HardwareType.Android;

		        case RuntimePlatform.IPhonePlayer:
			        return HardwareType.IOS;

		        case RuntimePlatform.tvOS:
			        return HardwareType.AppleTV;
		        
		        // Web
		        case RuntimePlatform.WebGLPlayer:
			        return HardwareType.WebGL;
		        
		        // Default to Windows for everything else (including embedded platforms)
		        default:
			        // Any platform not listed above resolves to Windows, and so to the Windows
			        // entry or the default tag.
			        return HardwareType.Windows;
	        }
        }
        /// <summary>
        /// The handler argument plays no part in the choice; only the detected platform does.
        /// </summary>
        private ContextualTag GetContextualTag(QualityManager.TagToggledEventHandler tagToggledEventHandler)
        {
            HardwareType hardwareType = GetHardwareTypeFromRuntimePlatform();
            return GetContextualTag(hardwareType);
        }
    }
}
