/*
 * Stores one GraphicsPreset as a Unity asset and picks a preset to fit the running hardware.
 * HardwareGraphicsPresetSelection tries three sources in turn. First it looks for a device preset
 * in the shared assets whose model name matches SystemInfo.deviceModel. If none matches, it asks
 * the hardware classifier for a preset level and loads that level's asset. If that asset is
 * missing, it loads the High asset. The GraphicsPreset struct holds the overall preset level plus
 * eleven per-category quality levels, and its Serialize method both saves and loads them as
 * integers under fixed keys. Two static helpers convert between the menu's display option and
 * Unity's FullScreenMode.
 */
using System;
using System.Linq;

using Drasario.Common.Quality;
using Drasario.Game.Save;
using Drasario.Serialization;

using UnityEngine;

namespace Drasario.GCU3.Graphics
{
    [CreateAssetMenu(fileName = "GCU3GraphicsPreset", menuName = "Drasario/GCU3/Graphics/GraphicsPreset", order = 0)]
    public class GCU3GraphicsPreset : ScriptableObject
    {
        /// <summary>
        /// Serialize stores this enum as its integer value, so reordering or inserting members
        /// changes how saved data is read back. Custom is 0 and Low is 1.
        /// </summary>
        public enum GraphicsQualityPreset
        {
            Custom,
            Low,
            Medium,
            High,
            Ultra,
        }

        /// <summary>
        /// Count is the last member, so its value (5) equals the number of upscaler kinds listed
        /// before it.
        /// </summary>
        public enum GraphicsUpscalerType
        {
            None,
            TAA,
            XESS,
            DLSS,
            FSR,
            Count
        }

        /// <summary>
        /// This enum has no Custom member, so its values are shifted by one against
        /// GraphicsQualityPreset: Low is 0 here but 1 there. Cast between the two by name, not by
        /// number.
        /// </summary>
        public enum GraphicsQualityLevel
        {
            Low,
            Medium,
            High,
            Ultra,
        }

        public enum GraphicsModeOption
        {
            Performance,
            Balanced,
            Quality,
            BatteryLife,
        }

        public enum DisplayOption
        {
            Borderless,
            Windowed
        }

        /// <summary>
        /// Only Borderless gives a fullscreen window. Any other value, including an out-of-range
        /// cast, falls to Windowed.
        /// </summary>
        public static FullScreenMode DisplayOptionToFullscreenMode(DisplayOption option)
        {
            switch (option)
            {
                case DisplayOption.Borderless:
                    return FullScreenMode.FullScreenWindow;
                case DisplayOption.Windowed:
                default:
                    return FullScreenMode.Windowed;
            }
        }

        /// <summary>
        /// Exclusive fullscreen and fullscreen window both map to Borderless, so
        /// ExclusiveFullScreen comes back as FullScreenWindow after a round trip. MaximizedWindow
        /// falls to the default and becomes Windowed.
        /// </summary>
        public static DisplayOption FullscreenModeToDisplayOption(FullScreenMode mode)
        {
            switch (mode)
            {
                case FullScreenMode.ExclusiveFullScreen:
                case FullScreenMode.FullScreenWindow:
                    return DisplayOption.Borderless;
                case FullScreenMode.Windowed:
                default:
                    return DisplayOption.Windowed;
            }
        }

        [SerializeField]
        private GraphicsPreset _preset;


        /// <summary>
        /// GraphicsPreset is a struct, so callers get a copy, and edits to it never change the
        /// asset.
        /// </summary>
        public GraphicsPreset Preset => _preset;
    
        [Serializable]
        public struct GraphicsPreset : ISaveData, ISerializable
        {
            [SerializeField]
            public GraphicsQualityPreset QualityPreset;
            [SerializeField]
            public GraphicsQualityLevel Quality;
            [SerializeField]
            public GraphicsQualityLevel ShadowQuality;
            [SerializeField]
            public GraphicsQualityLevel ReflectionsQuality;
            [SerializeField]
            public GraphicsQualityLevel AtmosphereQuality;
            [SerializeField]
            public GraphicsQualityLevel VehiclesQuality;
            [SerializeField]
            public GraphicsQualityLevel EnvironmentQuality;
            [SerializeField]
            public GraphicsQualityLevel TexturesQuality;
            [SerializeField]
            public GraphicsQualityLevel ParticlesQuality;
            [SerializeField]
            public GraphicsQualityLevel PostProcessingQuality;
            [SerializeField]
            public GraphicsQualityLevel LightingQuality;
            [SerializeField]
            public GraphicsQualityLevel MirrorsQuality;

            /// <summary>
            /// A new value is built on each access, with every field set to High, including
            /// QualityPreset.
            /// </summary>
            public static GraphicsPreset Default
            {
                get
                {
                    GraphicsPreset preset = new GraphicsPreset();
                    preset.QualityPreset = GraphicsQualityPreset.High;
                    preset.Quality = GraphicsQualityLevel.High;
                    preset.ShadowQuality = GraphicsQualityLevel.High;
                    preset.ReflectionsQuality = GraphicsQualityLevel.High;
                    preset.AtmosphereQuality = GraphicsQualityLevel.High;
                    preset.VehiclesQuality = GraphicsQualityLevel.High;
                    preset.EnvironmentQuality = GraphicsQualityLevel.High;
                    preset.TexturesQuality = GraphicsQualityLevel.High;
                    preset.ParticlesQuality = GraphicsQualityLevel.High;
                    preset.PostProcessingQuality = GraphicsQualityLevel.High;
                    preset.LightingQuality = GraphicsQualityLevel.High;
                    preset.MirrorsQuality = GraphicsQualityLevel.High;
                    return preset;
                }
            }

            /// <summary>
            /// devicePreset stays null unless a device model matched, so callers can tell a device
            /// match from a classifier or High fallback by checking it.
            /// </summary>
            public static void HardwareGraphicsPresetSelection(out GraphicsPreset preset, out GCU3GraphicsDevicePreset devicePreset)
            {
                //From device name, similar to device naming convention
                devicePreset = null;

                // When the shared assets are not loaded, the result is Default and nothing else is
                // consulted.
                if(GCU3GraphicsSharedAssets.Instance == null)
                {
                    preset = Default;
                    return;
                }

                string deviceName = SystemInfo.deviceModel;

                deviceName = deviceName.ToLowerInvariant();
            
                // A null preset array counts as zero entries, so the search goes straight to the
                // classifier.
                int count = GCU3GraphicsSharedAssets.Instance.GraphicsDevicePresets != null ? GCU3GraphicsSharedAssets.Instance.GraphicsDevicePresets.Length : 0;

                for (int i = 0; i < count; i++)
                {
                    var dPreset = GCU3GraphicsSharedAssets.Instance.GraphicsDevicePresets[i];
                    if (dPreset != null)
                    {
                        bool isMatch = true;

                        // Matching is by tokens. Every space-separated word of the preset's model
                        // must appear somewhere in the lowercased device name. For example, "pixel
                        // 7" matches "google pixel 7a" because both "pixel" and "7" occur in it.
                        string[] splitNames = dPreset.DeviceModel.ToLowerInvariant().Split(' ');

                        for (int j = 0, length = splitNames.Length; j < length;  j++)
                        {
                            if (!deviceName.Contains(splitNames[j]))
                            {
                                isMatch = false;
                                break;
                            }
                        }
                        
                        // The first match in array order wins, so put more specific model names
                        // before general ones that share their words.
                        if(isMatch)
                        {
                            preset = dPreset.Preset.Preset;
                            devicePreset = dPreset;
                            return;
                        }
                    }
                }

                //Not found matching device name
                GraphicsQualityPreset defaultPresetEnum = GCU3GraphicsHardwareClassifier.SelectPreset();

                // This is the classifier fallback. A null asset for the chosen level falls through
                // to the High asset below.
                GCU3GraphicsPreset graphicsPreset = GCU3GraphicsSharedAssets.Instance.GetGraphicsPreset(defaultPresetEnum);

                if(graphicsPreset != null)
                {
                    preset = graphicsPreset.Preset;
                    return;
                }

                // This is the last resort. It assumes the shared assets hold a High preset asset.
                preset = GCU3GraphicsSharedAssets.Instance.GetGraphicsPreset(GraphicsQualityPreset.High).Preset;
                return;
            }

            /// <summary>
            /// Overwrites every field with a fresh hardware selection and drops the device preset
            /// out value. Because this is a struct, calling it on a copy only changes that copy.
            /// </summary>
            public void Reset()
            {
                GraphicsPreset preset;
                GCU3GraphicsDevicePreset devicePreset;
                HardwareGraphicsPresetSelection(out preset, out devicePreset);

                this = preset;
            }

            /// <summary>
            /// The same code writes and reads. Each field is copied into an int, passed by ref to
            /// the serializer under its key, and then cast back. The cast does not range-check, so
            /// a stored int outside the enum stays as an unnamed enum value. Keys and field order
            /// must stay stable for existing saves.
            /// </summary>
            public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
            {
                int value = (int)this.QualityPreset;
                serializer.Serialize(ref value, "qualityPreset");
                this.QualityPreset = (GraphicsQualityPreset)value;


                value = (int)this.Quality;
                serializer.Serialize(ref value, "quality");
                this.Quality = (GraphicsQualityLevel)value;

                value = (int)this.ShadowQuality;
                serializer.Serialize(ref value, "shadowQuality");
                this.ShadowQuality = (GraphicsQualityLevel)value;

                value = (int)this.ReflectionsQuality;
                serializer.Serialize(ref value, "reflectionsQuality");
                this.ReflectionsQuality = (GraphicsQualityLevel)value;

                value = (int)this.AtmosphereQuality;
                serializer.Serialize(ref value, "atmosphereQuality");
                this.AtmosphereQuality = (GraphicsQualityLevel)value;

                value = (int)this.VehiclesQuality;
                serializer.Serialize(ref value, "vehiclesQuality");
                this.VehiclesQuality = (GraphicsQualityLevel)value;

                value = (int)this.EnvironmentQuality;
                serializer.Serialize(ref value, "environmentQuality");
                this.EnvironmentQuality = (GraphicsQualityLevel)value;

                value = (int)this.TexturesQuality;
                serializer.Serialize(ref value, "texturesQuality");
                this.TexturesQuality = (GraphicsQualityLevel)value;

                value = (int)this.ParticlesQuality;
                serializer.Serialize(ref value, "particlesQuality");
                this.ParticlesQuality = (GraphicsQualityLevel)value;

                value = (int)this.PostProcessingQuality;
                serializer.Serialize(ref value, "postProcessingQuality");
                this.PostProcessingQuality = (GraphicsQualityLevel)value;

                value = (int)this.LightingQuality;
                serializer.Serialize(ref value, "lightingQuality");
                this.LightingQuality = (GraphicsQualityLevel)value;

                value = (int)this.MirrorsQuality;
                serializer.Serialize(ref value, "mirrorsQuality");
                this.MirrorsQuality = (GraphicsQualityLevel)value;
            }
        }

    }
}
