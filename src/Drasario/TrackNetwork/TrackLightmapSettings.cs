/*
 * Stores per-platform lightmap texture settings in a singleton scriptable object. The constructor
 * seeds a list that pairs each runtime platform with a color and a shadow texture format, and
 * GetDescription picks the entry for the running or a given platform. Size caps and an RGBM
 * downscale factor are kept as serialized fields next to the list.
 */
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;
using Drasario.Serialization;

namespace Drasario.TrackNetwork
{
    public class TrackLightmapSettings : SingletonScriptableObject<TrackLightmapSettings>
    {
        [SerializeField]
        int _colorMaxSize = 512;
        [SerializeField]
        int _shadowMaxSize = 1024;
        [SerializeField]
        bool _enableMaxSize;
        [SerializeField]
        float _rgbmDownScaleFactor = 64.0f;
        [SerializeField]
        List<TrackLightmapDescription> _descriptions;

        public float RgbmDownScaleFactor { get { return _rgbmDownScaleFactor; } }

        /// <summary>
        /// These are defaults; for an existing asset, Unity's serialization replaces them with the
        /// saved values.
        /// </summary>
        public TrackLightmapSettings()
        {
            _descriptions = new List<TrackLightmapDescription>();

            TrackLightmapDescription Description = new TrackLightmapDescription();
            Description.Plateform = RuntimePlatform.WindowsEditor;
            Description.ColorFormat = TextureFormat.BC6H;
            Description.ShadowFormat = TextureFormat.BC4;
            _descriptions.Add(Description);

            Description.Plateform = RuntimePlatform.WindowsPlayer;
            Description.ColorFormat = TextureFormat.BC6H;
            Description.ShadowFormat = TextureFormat.BC4;
            _descriptions.Add(Description);

            Description.Plateform = RuntimePlatform.IPhonePlayer;
            Description.ColorFormat = TextureFormat.ASTC_4x4;
            Description.ShadowFormat = TextureFormat.ASTC_8x8;
            _descriptions.Add(Description);

            Description.Plateform = RuntimePlatform.tvOS;
            Description.ColorFormat = TextureFormat.ASTC_4x4;
            Description.ShadowFormat = TextureFormat.ASTC_8x8;
            _descriptions.Add(Description);
        }

        public static readonly string[] Plateforms = { "Standalone", "iPhone", "tvOS", "Android" };


        public TrackLightmapDescription GetDescription()
        {
            // Application.platform is the platform the code is running on, so inside the Windows
            // editor the WindowsEditor entry is returned, whatever the build target.
            return GetDescription(Application.platform);
        }
        public TrackLightmapDescription GetDescription(RuntimePlatform platform)
        {
            // The first matching entry wins, so if a platform is listed twice, later entries are
            // never returned.
            foreach (TrackLightmapDescription description in _descriptions)
            {
                if (description.Plateform == platform)
                {
                    return description;
                }
            }
            // A platform with no entry, such as RuntimePlatform.Android in the seeded list, gets a
            // default-constructed description rather than null.
            TrackLightmapDescription tldescription = new TrackLightmapDescription();
            return tldescription;
        }


    }
}
