/*
 * Stores graphics options per machine: a dictionary maps SystemInfo.deviceUniqueIdentifier to a
 * profile, and every public option reads or writes the profile of the machine that is currently
 * running. A new profile fills itself from hardware-based preset selection and may change the
 * screen's refresh rate while doing so. Loading handles three shapes of save. Versions that are
 * too new or older than 3 are discarded in favour of defaults, versions 3 to 5 hold one flat
 * profile that is moved under the current machine, and later versions hold the whole dictionary.
 * Only the GraphicsMode setter and the two Trigger methods raise change events.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Game.Save;
using Drasario.Graphics;
using Drasario.Graphics.AntiAliasing;
using Drasario.Graphics.FSR;
using Drasario.Graphics.Streamline;
using Drasario.GCU3.Graphics;
using Drasario.Serialization;
using static Intel.XeSS;
using UnityEngine;

namespace Drasario.GCU3.Game.Save
{
    public sealed class GCU3GraphicsSaveData : IVersionnedSaveData<GC3GraphicsSaveVersions>
    {
        /// <summary>
        /// Holds one machine's options. The outer accessors and the legacy migration read and write
        /// its public fields directly. It carries its own version enum, separate from the outer
        /// save's version.
        /// </summary>
        public class GCU3GraphicsSaveProfileData : IVersionnedSaveData<GCU3GraphicsSaveProfileDataVersions>
        {
            // Profile data
            public GCU3GraphicsPreset.GraphicsPreset       Preset;
            public bool                                    VSyncEnabled;
            public int                                     VSyncCount;
            public int                                     FrameLimiterNoVsync;
            public GCU3GraphicsPreset.GraphicsUpscalerType AntiAliasingQuality;
            public AntiAliasingQuality.TAAQualityMode      TaaQuality;
            public StreamlinePlugin.DLSSMode               DlssQuality;
            public xess_quality_settings_t                 XessQuality;
            public FSRPlugin.Quality                       FsrQuality;
            public bool                                    HDREnabled;
            public int                                     HDRDisplayMaxBrightness;
            public float                                   HDRCurveTime;
            public GCU3GraphicsPreset.GraphicsModeOption   GraphicsMode;
            public GCU3GraphicsPreset.GraphicsModeOption   HandheldGraphicsMode;
            public bool                                    PathTracingEnabled;
            public bool                                    RayReconstructionEnabled;

            public GCU3GraphicsSaveProfileData()
            {
                // Running Reset here gives every field its default, which means each construction
                // can also change the screen's refresh rate.
                Reset();
            }

            public override void Reset()
            {
                // Chooses a quality preset and a device preset for this hardware; devicePreset may
                // be null, and each field below then falls back to a classifier result or a fixed
                // value.
                GCU3GraphicsPreset.GraphicsPreset.HardwareGraphicsPresetSelection(out GCU3GraphicsPreset.GraphicsPreset      qualityPreset,
                                                                                  out GCU3GraphicsDevicePreset       devicePreset);

                GCU3GraphicsPreset.GraphicsUpscalerType defaultUpscaler      = GCU3GraphicsHardwareClassifier.SelectDefaultUpscaler();

                GCU3GraphicsHardwareClassifier.UpscalerRatio defaultUpscalerRatio = GCU3GraphicsHardwareClassifier.SelectDefaultUpscalerRatio();

                // The classifier's single upscaler ratio is translated into each vendor's own
                // quality enum, so DLSS, XeSS and FSR all start from the same ratio when no device
                // preset exists.
                StreamlinePlugin.DLSSMode defaultDlssMode = GCU3GraphicsHardwareClassifier.ToDlssMode(defaultUpscalerRatio);

                xess_quality_settings_t defaultXessQuality = GCU3GraphicsHardwareClassifier.ToXessQuality(defaultUpscalerRatio);

                FSRPlugin.Quality defaultFsrQuality = GCU3GraphicsHardwareClassifier.ToFsrQuality(defaultUpscalerRatio);

                Preset                   = qualityPreset;
                // Without a device preset, VSync starts on with a count of 1, the no-VSync frame
                // limit is 60, the upscaler comes from the classifier and TAA uses the enum's
                // default value.
                VSyncEnabled             = devicePreset != null ? devicePreset.VSyncEnabled : true;
                VSyncCount               = devicePreset != null ? devicePreset.VSyncCount : 1;
                FrameLimiterNoVsync      = devicePreset != null ? devicePreset.FrameLimiterNoVsync : 60;
                AntiAliasingQuality      = devicePreset != null ? devicePreset.Upscaler : defaultUpscaler;
                TaaQuality               = devicePreset != null ? devicePreset.TaaQuality : default;
                DlssQuality              = devicePreset != null ? devicePreset.DlssQuality : defaultDlssMode;
                XessQuality              = devicePreset != null ? devicePreset.XessQuality : defaultXessQuality;
                FsrQuality               = devicePreset != null ? devicePreset.FsrQuality : defaultFsrQuality;
                // HDR starts on whenever HDR output is available, and brightness takes the value
                // the display reports, so these two follow the current display rather than any
                // preset.
                HDREnabled               = HDROutputUtility.IsHDROutputAvailable;
                HDRDisplayMaxBrightness   = HDROutputUtility.DisplayReportedMaxBrightness;
                HDRCurveTime             = 0f;
                // Both graphics modes start at Quality, and path tracing and ray reconstruction
                // start off, whatever the hardware.
                GraphicsMode             = GCU3GraphicsPreset.GraphicsModeOption.Quality;
                HandheldGraphicsMode     = GCU3GraphicsPreset.GraphicsModeOption.Quality;
                PathTracingEnabled       = false;
                RayReconstructionEnabled = false;

                // Only a device preset with a positive rate changes the screen. Width, height and
                // fullscreen mode stay as they are, and the rate becomes RefreshRate over 1; for
                // example, 120 gives 120/1 Hz.
                if (devicePreset != null && devicePreset.RefreshRate > 0)
                {
                    Screen.SetResolution(Screen.width, Screen.height, Screen.fullScreenMode, new RefreshRate()
                    {
                        numerator   = (uint)devicePreset.RefreshRate,
                        denominator = 1u
                    });
                }
            }

            protected override void SerializeVersionned(Drasario.Serialization.ISerializer serializer, GCU3GraphicsSaveProfileDataVersions serializedVersion)
            {
                // Reading a profile whose version is above the current one throws
                // NotSupportedException, whereas the outer save logs a warning and resets in the
                // same case; writing never throws here.
                if (serializer.IsReading() && (byte)serializedVersion > GetCurrentVersion())
                    throw new NotSupportedException($"Profile save version {serializedVersion} is newer than current {(GCU3GraphicsSaveProfileDataVersions)GetCurrentVersion()} and can't be decoded.");

                // Serialize all profile data fields
                serializer.SerializeObject(ref Preset,                   "preset");
                // These keys, in this order from preset through handheldGraphicsMode, match the
                // flat layout that the outer legacy migration reads.
                serializer.Serialize(ref VSyncEnabled,                   "vSyncEnabled");
                serializer.Serialize(ref FrameLimiterNoVsync,            "frameLimiterNoVsync");
                serializer.Serialize(ref VSyncCount,                     "vSyncCount");
                // Each enum passes through an int copy so it can use the int overload. On write,
                // the copy carries the current value and the cast back leaves the field unchanged.
                // On read, the cast back applies the stored value, so a stored 2 becomes the enum
                // member whose value is 2.
                int intValue = (int)AntiAliasingQuality;
                serializer.Serialize(ref intValue, "antiAliasingQuality");
                AntiAliasingQuality = (GCU3GraphicsPreset.GraphicsUpscalerType)intValue;
                intValue = (int)TaaQuality;
                serializer.Serialize(ref intValue, "taaQuality");
                TaaQuality = (AntiAliasingQuality.TAAQualityMode)intValue;
                intValue = (int)DlssQuality;
                serializer.Serialize(ref intValue, "dlssQuality");
                DlssQuality = (StreamlinePlugin.DLSSMode)intValue;
                intValue = (int)XessQuality;
                serializer.Serialize(ref intValue, "xessQuality");
                XessQuality = (xess_quality_settings_t)intValue;
                intValue = (int)FsrQuality;
                serializer.Serialize(ref intValue, "fsrQuality");
                FsrQuality = (FSRPlugin.Quality)intValue;
                serializer.Serialize(ref HDREnabled,                     "hdrEnabled");
                serializer.Serialize(ref HDRDisplayMaxBrightness,         "hdrDisplayMaxBrightness");
                serializer.Serialize(ref HDRCurveTime,                   "hdrCurveTime");
                intValue = (int)GraphicsMode;
                serializer.Serialize(ref intValue, "graphicsMode");
                GraphicsMode = (GCU3GraphicsPreset.GraphicsModeOption)intValue;

                // HandheldGraphicsMode added in version 1.
                if (serializer.IsReading() && (byte)serializedVersion < 1)
                    HandheldGraphicsMode = GraphicsMode;
                else
                {
                    // Reached on every write and on reads of version 1 or later; version 0 reads
                    // instead copy the GraphicsMode just read into the handheld mode.
                    intValue = (int)HandheldGraphicsMode;
                    serializer.Serialize(ref intValue, "handheldGraphicsMode");
                    HandheldGraphicsMode = (GCU3GraphicsPreset.GraphicsModeOption)intValue;
                }

                // PathTracing options added in version 2.
                if (serializer.IsReading() && (byte)serializedVersion < 2)
                {
                    // Saves older than version 2 have no path-tracing keys, so both options are
                    // set off rather than read.
                    PathTracingEnabled       = false;
                    RayReconstructionEnabled = false;
                }
                else
                {
                    // Writing always reaches this branch, so every written profile includes both
                    // keys.
                    serializer.Serialize(ref PathTracingEnabled,       "pathTracingEnabled");
                    serializer.Serialize(ref RayReconstructionEnabled, "rayReconstructionEnabled");
                }
            }
        }

        // Data contain dictionnary of profile for each device identifier
        private Dictionary<string, GCU3GraphicsSaveProfileData> _deviceProfiles = null;

        /// <summary>
        /// Like the other two events below, adding removes the handler first, so a handler added
        /// twice is kept once; removing a handler that is not present does nothing.
        /// </summary>
        public event Action<GCU3GraphicsPreset.GraphicsPreset>                               QualitySettingsChanged
        {
            add
            {
                _presetQualityModified -= value;
                _presetQualityModified += value;
            }
            remove
            {
                _presetQualityModified -= value;
            }
        }

        private Action<GCU3GraphicsPreset.GraphicsPreset> _presetQualityModified;

        public event Action<GCU3GraphicsPreset.GraphicsUpscalerType, int>                    UpscalerChanged
        {
            add
            {
                _upscalerChanged -= value;
                _upscalerChanged += value;
            }
            remove
            {
                _upscalerChanged -= value;
            }
        }

        private Action<GCU3GraphicsPreset.GraphicsUpscalerType, int> _upscalerChanged;

        public event Action<GCU3GraphicsPreset.GraphicsModeOption>                           GraphicsModeChanged
        {
            add
            {
                _graphicsModeChanged -= value;
                _graphicsModeChanged += value;
            }
            remove
            {
                _graphicsModeChanged -= value;
            }
        }

        private Action<GCU3GraphicsPreset.GraphicsModeOption> _graphicsModeChanged;

        // Profile accessors
        public GCU3GraphicsPreset.GraphicsPreset Preset
        {
            get
            {
                // Every accessor looks up the current machine's profile. If that machine has no
                // profile, profile stays null and the member access throws, and the dictionary
                // itself is null until SetDefaultValue, Reset or a load has run.
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                return profile.Preset;
            }
            set
            {
                // The setter changes the profile object and stores it back under the same key.
                // Like every setter here except GraphicsMode and HandheldGraphicsMode, it runs no
                // change check and raises no event, so listeners hear of the change only if a
                // Trigger method is called.
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                profile.Preset = value;
                _deviceProfiles[SystemInfo.deviceUniqueIdentifier] = profile;
            }
        }

        public bool VSyncEnabled
        {
            get
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                return profile.VSyncEnabled;
            }
            set
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                profile.VSyncEnabled = value;
                _deviceProfiles[SystemInfo.deviceUniqueIdentifier] = profile;
            }
        }

        public int VSyncCount
        {
            get
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                return profile.VSyncCount;
            }
            set
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                profile.VSyncCount = value;
                _deviceProfiles[SystemInfo.deviceUniqueIdentifier] = profile;
            }
        }

        public int FpsLimiterNoVsync
        {
            get
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                // Backed by the profile field FrameLimiterNoVsync and the save key
                // frameLimiterNoVsync; a profile built without a device preset starts this at 60.
                return profile.FrameLimiterNoVsync;
            }
            set
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                profile.FrameLimiterNoVsync = value;
                _deviceProfiles[SystemInfo.deviceUniqueIdentifier] = profile;
            }
        }

        public GCU3GraphicsPreset.GraphicsUpscalerType Upscaler
        {
            get
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                // Backed by the profile field AntiAliasingQuality and saved under
                // antiAliasingQuality; all three names refer to the same upscaler value.
                return profile.AntiAliasingQuality;
            }
            set
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                profile.AntiAliasingQuality = value;
                _deviceProfiles[SystemInfo.deviceUniqueIdentifier] = profile;
            }
        }

        public AntiAliasingQuality.TAAQualityMode TaaQuality
        {
            get
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                return profile.TaaQuality;
            }
            set
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                profile.TaaQuality = value;
                _deviceProfiles[SystemInfo.deviceUniqueIdentifier] = profile;
            }
        }

        public StreamlinePlugin.DLSSMode DlssQuality
        {
            get
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                return profile.DlssQuality;
            }
            set
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                profile.DlssQuality = value;
                _deviceProfiles[SystemInfo.deviceUniqueIdentifier] = profile;
            }
        }

        public xess_quality_settings_t XessQuality
        {
            get
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                return profile.XessQuality;
            }
            set
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                profile.XessQuality = value;
                _deviceProfiles[SystemInfo.deviceUniqueIdentifier] = profile;
            }
        }

        public FSRPlugin.Quality FsrQuality
        {
            get
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                return profile.FsrQuality;
            }
            set
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                profile.FsrQuality = value;
                _deviceProfiles[SystemInfo.deviceUniqueIdentifier] = profile;
            }
        }

        // HDR Options
        public bool HDREnabled
        {
            get
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                return profile.HDREnabled;
            }
            set
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                profile.HDREnabled = value;
                _deviceProfiles[SystemInfo.deviceUniqueIdentifier] = profile;
            }
        }

        public int HDRDisplayMaxBrightness
        {
            get
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                return profile.HDRDisplayMaxBrightness;
            }
            set
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                profile.HDRDisplayMaxBrightness = value;
                _deviceProfiles[SystemInfo.deviceUniqueIdentifier] = profile;
            }
        }

        public float HDRCurveTime
        {
            get
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                return profile.HDRCurveTime;
            }
            set
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                profile.HDRCurveTime = value;
                _deviceProfiles[SystemInfo.deviceUniqueIdentifier] = profile;
            }
        }

        public GCU3GraphicsPreset.GraphicsModeOption GraphicsMode
        {
            get
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                return profile.GraphicsMode;
            }
            set
            {
                // GraphicsModeChanged fires only on an actual change, so setting the current value
                // again neither rewrites the entry nor notifies listeners.
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                if (profile.GraphicsMode != value)
                {
                    profile.GraphicsMode = value;
                    _deviceProfiles[SystemInfo.deviceUniqueIdentifier] = profile;
                    _graphicsModeChanged?.Invoke(value);
                }
            }
        }

        public GCU3GraphicsPreset.GraphicsModeOption HandheldGraphicsMode
        {
            get
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                return profile.HandheldGraphicsMode;
            }
            set
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                // Uses the same change check as GraphicsMode but raises no event.
                if (profile.HandheldGraphicsMode != value)
                {
                    profile.HandheldGraphicsMode = value;
                    _deviceProfiles[SystemInfo.deviceUniqueIdentifier] = profile;
                }
            }
        }

        public bool PathTracingEnabled
        {
            get
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                return profile.PathTracingEnabled;
            }
            set
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                profile.PathTracingEnabled = value;
                _deviceProfiles[SystemInfo.deviceUniqueIdentifier] = profile;
            }
        }

        public bool RayReconstructionEnabled
        {
            get
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                return profile.RayReconstructionEnabled;
            }
            set
            {
                _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
                profile.RayReconstructionEnabled = value;
                _deviceProfiles[SystemInfo.deviceUniqueIdentifier] = profile;
            }
        }

        // Called when quality settings are modified
        public void TriggerSettingsChanged()
        {
            // Reports the current machine's preset through the Preset accessor, so it needs that
            // machine's profile to exist.
            _presetQualityModified?.Invoke(Preset);
        }

        public void TriggerUpscalerChanged(GCU3GraphicsPreset.GraphicsUpscalerType type, int presetId)
        {
            // Passes its arguments straight to listeners without reading or changing any profile.
            _upscalerChanged?.Invoke(type, presetId);
        }

        // Method to set defaults
        public void SetDefaultValue()
        {
            // Creates the dictionary on first use, so calling this first makes the accessors
            // usable on fresh data.
            if (_deviceProfiles == null)
                _deviceProfiles = new Dictionary<string, GCU3GraphicsSaveProfileData>();
            
            _deviceProfiles.TryGetValue(SystemInfo.deviceUniqueIdentifier, out GCU3GraphicsSaveProfileData profile);
            // An existing profile is reset in place, keeping the same object. Only the current
            // machine's entry is touched, so profiles stored for other machines are kept.
            if (profile == null)
                profile = new GCU3GraphicsSaveProfileData();
            else
                profile.Reset();
            _deviceProfiles[SystemInfo.deviceUniqueIdentifier] = profile;
        }

        public override void Reset()
        {
            // Reset to default values
            SetDefaultValue();
        }

        protected override void SerializeVersionned(Drasario.Serialization.ISerializer serializer, GC3GraphicsSaveVersions serializedVersion)
        {
            if (serializer.IsReading() && (byte)serializedVersion > GetCurrentVersion())
            {
                // A newer outer version is not read at all: a warning is logged, defaults are
                // applied, and the return leaves the stored data unread.
                IDrasarioLogger.LogWarning<GraphicsLogTag>(
                    nameof(GCU3GraphicsSaveData),
                    $"Save version {serializedVersion} is newer than current {(GC3GraphicsSaveVersions)GetCurrentVersion()}. Resetting to default values.");
                SetDefaultValue();
                return;
            }
            
            // Handle graphics options from previous version - drop support and reset to defaults for certain saveVersions
            if (serializer.IsReading() && (byte)serializedVersion < 3)
            {
                // Versions 0 to 2 are not migrated; the current machine's profile goes back to
                // defaults and nothing is read.
                IDrasarioLogger.LogWarning<GraphicsLogTag>(
                    nameof(GCU3GraphicsSaveData),
                    $"Save version {serializedVersion} is too old to migrate. Resetting to defaults.");
                SetDefaultValue();
                return;
            }

            // Migration from legacy save: single flat profile was serialized directly.
            if (serializer.IsReading() && (byte)serializedVersion <= 5)
            {
                // Read profile data directly
                GCU3GraphicsSaveProfileData profile = new GCU3GraphicsSaveProfileData();
                // Versions 3 to 5 kept a single profile's keys at the top level, so they are read
                // here directly rather than through the profile's own SerializeVersionned. The
                // path-tracing options therefore keep the false value set by the constructor's
                // Reset.
                serializer.SerializeObject(ref profile.Preset,             "preset");
                serializer.Serialize(ref profile.VSyncEnabled,             "vSyncEnabled");
                serializer.Serialize(ref profile.FrameLimiterNoVsync,      "frameLimiterNoVsync");
                serializer.Serialize(ref profile.VSyncCount,               "vSyncCount");
                // Uses the same int round trip as the profile's SerializeVersionned.
                int migratedIntValue = (int)profile.AntiAliasingQuality;
                serializer.Serialize(ref migratedIntValue, "antiAliasingQuality");
                profile.AntiAliasingQuality = (GCU3GraphicsPreset.GraphicsUpscalerType)migratedIntValue;
                migratedIntValue = (int)profile.TaaQuality;
                serializer.Serialize(ref migratedIntValue, "taaQuality");
                profile.TaaQuality = (AntiAliasingQuality.TAAQualityMode)migratedIntValue;
                migratedIntValue = (int)profile.DlssQuality;
                serializer.Serialize(ref migratedIntValue, "dlssQuality");
                profile.DlssQuality = (StreamlinePlugin.DLSSMode)migratedIntValue;
                migratedIntValue = (int)profile.XessQuality;
                serializer.Serialize(ref migratedIntValue, "xessQuality");
                profile.XessQuality = (xess_quality_settings_t)migratedIntValue;
                migratedIntValue = (int)profile.FsrQuality;
                serializer.Serialize(ref migratedIntValue, "fsrQuality");
                profile.FsrQuality = (FSRPlugin.Quality)migratedIntValue;
                serializer.Serialize(ref profile.HDREnabled,               "hdrEnabled");
                serializer.Serialize(ref profile.HDRDisplayMaxBrightness,   "hdrDisplayMaxBrightness");
                serializer.Serialize(ref profile.HDRCurveTime,             "hdrCurveTime");
                // graphicsMode is stored from version 4 on; a version 3 save gets Performance
                // here, not the Quality that a new profile starts with.
                if ((byte)serializedVersion >= 4)
                {
                    migratedIntValue = (int)profile.GraphicsMode;
                    serializer.Serialize(ref migratedIntValue, "graphicsMode");
                    profile.GraphicsMode = (GCU3GraphicsPreset.GraphicsModeOption)migratedIntValue;
                }
                else
                    profile.GraphicsMode = GCU3GraphicsPreset.GraphicsModeOption.Performance;

                // handheldGraphicsMode is stored from version 5 on; earlier saves copy
                // GraphicsMode, so a version 3 save ends with Performance in both modes.
                if ((byte)serializedVersion >= 5)
                {
                    migratedIntValue = (int)profile.HandheldGraphicsMode;
                    serializer.Serialize(ref migratedIntValue, "handheldGraphicsMode");
                    profile.HandheldGraphicsMode = (GCU3GraphicsPreset.GraphicsModeOption)migratedIntValue;
                }
                else
                    profile.HandheldGraphicsMode = profile.GraphicsMode;

                // Store the migrated profile under the current device identifier
                if (_deviceProfiles == null)
                    _deviceProfiles = new Dictionary<string, GCU3GraphicsSaveProfileData>();
                // The migrated profile becomes the only entry, filed under the machine doing the
                // load, whichever machine wrote the save.
                _deviceProfiles[SystemInfo.deviceUniqueIdentifier] = profile;
                return;
            }

            // Normal read/write path for device profiles
            serializer.SerializeObjects(ref _deviceProfiles, "DeviceProfiles");

            // This path covers every write and reads from version 6 on. After a load, a machine
            // with no stored profile gets a new default one; on a write, an entry added here is
            // not part of the data just written.
            if (!_deviceProfiles.ContainsKey(SystemInfo.deviceUniqueIdentifier))
                _deviceProfiles[SystemInfo.deviceUniqueIdentifier] = new GCU3GraphicsSaveProfileData();
        }
    }
}
