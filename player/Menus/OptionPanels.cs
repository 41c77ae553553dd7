// The options menu's panels, built in code as the options menus container prefab holds them (OptionsMenus.cs
// puts them under its tabs): the game, video, accessibility, gamepad, wheel and keyboard panels, each with the
// selectors, sliders and roots that its code reads, the localized strings of its choices (by their keys) and
// its scroll view. Art is blank.
using System;
using UnityEngine;
using UnityEngine.UI;
using static Drasario.Player.SceneFile;
using static Drasario.Player.Menus.MenuParts;

namespace Drasario.Player.Menus
{
    /// <summary>
    /// Each public panel method builds its rows under the given panel, adds the panel's component
    /// wired to those rows, and returns the controls a player moves through, in row order. The
    /// internal helpers build the selector and slider rows and the localized-key sets that all
    /// panels share.
    /// </summary>
    public static class OptionPanels
    {
        /// <summary>The game panel: the braking and drift assists (four steps each, from the assistance adjustment
        /// settings), the steering assist and the gearbox type.</summary>
        public static Selectable[] Game(GameObject panel)
        {
            // Four selector rows are built. One list of four step keys, from off to high, goes to
            // the panel. The gearbox list pairs each gearbox type with its key, with automatic
            // first.
            Component braking = Selector(panel, "BrakingAssist", "BRAKING ASSIST"), steering = Selector(panel, "SteeringAssist", "STEERING ASSIST");
            Component drift = Selector(panel, "DriftAssist", "DRIFT ASSIST"), gearbox = Selector(panel, "Gearbox", "GEARBOX");
            AddWired(panel, "Drasario.GCU3.UI.OptionPanelGame", 3,
                ("_stepLocalizedStringsList", Strings("OPTIONS_ASSIST_OFF", "OPTIONS_ASSIST_LOW", "OPTIONS_ASSIST_MEDIUM", "OPTIONS_ASSIST_HIGH")),
                ("_breakingSelector", braking), ("_steeringSelector", steering), ("_driftSelector", drift), ("_gearboxTypeSelector", gearbox),
                ("_gearBoxTypeOptionSettingsList", new object[]
                {
                    F(("_gearBoxType", "Automatic"), ("_localizedString", Key("OPTIONS_GEARBOX_AUTOMATIC"))),
                    F(("_gearBoxType", "Manual"), ("_localizedString", Key("OPTIONS_GEARBOX_MANUAL"))),
                }));
            // Selectables casts each component, so a selector component that does not derive from
            // Selectable throws InvalidCastException here.
            return Selectables(braking, steering, drift, gearbox);
        }

        /// <summary>The assistance adjustment settings that the database manager holds (the game panel's steps).</summary>
        public static ScriptableObject AssistanceAdjustmentSettings() => Asset("Drasario.GCU3.RaceSettings.AssistanceAdjustmentSettings");

        /// <summary>The accessibility panel: the language (English) and the unit system (metric, imperial).</summary>
        public static Selectable[] Accessibility(GameObject panel)
        {
            // The units row gets a LocalizedOptionSelector on its selector's object, with metric
            // first and imperial second. The panel is wired to that wrapper, while the returned
            // list keeps the plain selector.
            Component language = Selector(panel, "Language", "LANGUAGE"), units = Selector(panel, "UnitSystem", "UNITS");
            Component unitSystem = Add(units.gameObject, "Drasario.GCU3.UI.LocalizedOptionSelector", ("_optionSelector", units),
                ("_localizedStringsList", Strings("OPTIONS_UNITS_METRIC", "OPTIONS_UNITS_IMPERIAL")));
            // Only English is offered, with country code "eng". This matches the single entry in
            // the LanguageManager's white list in RootScene.
            AddWired(panel, "Drasario.GCU3.UI.OptionPanelAccessibility", 3, ("_languageSelector", language), ("_unitSystemSelector", unitSystem),
                ("_languageOptionSettingsList", new object[] { F(("_languageNameLocalizedString", Key("LANGUAGE_ENGLISH")), ("_countryCode", "eng")) }));
            return Selectables(language, units);
        }

        /// <summary>The gamepad panel: the preset of the pad's scheme (two for the Xbox and PlayStation pads), the
        /// vibrations, and a scheme for each kind of pad.</summary>
        public static Selectable[] Gamepad(GameObject panel)
        {
            // The preset row is a child of PresetSelectorContainer rather than of the panel. The
            // panel component receives both the row's selector and the container.
            GameObject presets = Obj("PresetSelectorContainer", panel.transform, true);
            Component preset = Selector(presets, "Preset", "PRESET");
            Component vibration = Selector(panel, "Vibration", "VIBRATIONS");
            // The list starts with the three fixed fields, and the loop below appends one scheme
            // per pad kind, so it holds eleven entries when passed to ToArray.
            var fields = new System.Collections.Generic.List<(string, object)>
            {
                ("_presetSelector", preset), ("_presetSelectorContainer", presets),
                ("_toggleVibrationSelector", Toggle(vibration, "OPTIONS_ON", "OPTIONS_OFF")),
            };
            foreach (string scheme in new[] { "_xboxPadScheme", "_psPadScheme", "_proPadScheme", "_handheldPadScheme", "_joyDuoPadScheme",
                "_leftJoyConPadScheme", "_rightJoyConPadScheme", "_defaultPadScheme" })
            {
                // The object name drops the leading underscore and capitalizes the next letter:
                // "_xboxPadScheme" gives "XboxPadScheme".
                GameObject schemeObject = Obj(scheme.Substring(1, 1).ToUpperInvariant() + scheme.Substring(2), panel.transform, true);
                // Only the first two schemes get profiles, two each. The other six get an empty
                // profile array.
                bool withPresets = scheme == "_xboxPadScheme" || scheme == "_psPadScheme";
                fields.Add((scheme, Add(schemeObject, "Drasario.GCU3.UI.GamepadScheme", ("_profiles", withPresets
                    ? new object[] { Profile(schemeObject, "OPTIONS_GAMEPAD_PRESET_1"), Profile(schemeObject, "OPTIONS_GAMEPAD_PRESET_2") } : new object[0]))));
            }
            AddWired(panel, "Drasario.GCU3.UI.OptionPanelGamePad", 3, fields.ToArray());
            // Only the preset and vibration rows are returned. The scheme objects and their
            // profiles stay out of the navigable list.
            return Selectables(preset, vibration);
        }

        /// <summary>The wheel panel: for steering, braking and throttle, their dead zone and range (or the wheel's angle) and
        /// their toggle (centering, smart inversions).</summary>
        public static Selectable[] Wheel(GameObject panel)
        {
            // Each Slider call also yields the Unity Slider through out, and those sliders, not
            // the value components, are what this method returns. With twenty steps, 0 to 100
            // gives 5 per step and 180 to 1080 gives 45.
            Component steeringDeadZone = Slider(panel, "SteeringDeadZone", "STEERING DEAD ZONE", 0, 100, " %", out Slider a);
            Component maxAngle = Slider(panel, "MaxWheelAngle", "WHEEL ANGLE", 180, 1080, "°", out Slider b);
            Component centering = Selector(panel, "SteeringCentering", "STEERING CENTERING");
            Component brakingDeadZone = Slider(panel, "BrakingDeadZone", "BRAKE DEAD ZONE", 0, 100, " %", out Slider c);
            Component brakingMax = Slider(panel, "BrakingMaxValue", "BRAKE RANGE", 0, 100, " %", out Slider d);
            Component brakingInvert = Selector(panel, "BrakingSmartInvert", "BRAKE INVERSION");
            Component throttleDeadZone = Slider(panel, "ThrottleDeadZone", "THROTTLE DEAD ZONE", 0, 100, " %", out Slider e);
            Component throttleMax = Slider(panel, "ThrottleMaxValue", "THROTTLE RANGE", 0, 100, " %", out Slider f);
            Component throttleInvert = Selector(panel, "ThrottleSmartInvert", "THROTTLE INVERSION");
            // Each toggle wraps its selector, with on at the first index and off at the second.
            AddWired(panel, "Drasario.GCU3.UI.OptionPanelWheel", 3,
                ("_sliderSteeringDeadZone", steeringDeadZone), ("_sliderMaxWheelAngleInDeg", maxAngle), ("_toggleSteeringCentering", Toggle(centering, "OPTIONS_ON", "OPTIONS_OFF")),
                ("_sliderBrakingDeadZone", brakingDeadZone), ("_sliderBrakingMaxValue", brakingMax), ("_toggleSmartBrakingInvert", Toggle(brakingInvert, "OPTIONS_ON", "OPTIONS_OFF")),
                ("_sliderThrottleDeadZone", throttleDeadZone), ("_sliderThrottleMaxValue", throttleMax), ("_toggleSmartThrottleInvert", Toggle(throttleInvert, "OPTIONS_ON", "OPTIONS_OFF")));
            // The nine controls follow row order: steering, then brake, then throttle, each pair
            // of sliders followed by its selector. The selectors are cast because a Component is
            // not a Selectable, and the cast throws if one is not.
            return new[] { a, b, (Selectable)centering, c, d, (Selectable)brakingInvert, e, f, (Selectable)throttleInvert };
        }

        /// <summary>The quality categories that the video panel shows, each with its four levels.</summary>
        private static readonly string[] QualityTypes = { "Shadow", "Reflections", "Atmosphere", "Vehicles", "Environment", "Textures", "Particles", "PostProcessing", "Lighting", "Mirrors" };

        /// <summary>
        /// Indices run from low to high. GraphicsSharedAssets numbers its presets by these indices
        /// plus one, and every quality carousel offers all four levels.
        /// </summary>
        private static readonly string[] Levels = { "Low", "Medium", "High", "Ultra" };

        /// <summary>The video panel: the graphics preset and its categories, the display (mode, resolution, refresh rate,
        /// vertical sync and its frame limiters, HDR and its calibration button), the graphics mode, path tracing, the upscaler and its modes, each
        /// optional row under its root.</summary>
        public static Selectable[] Video(GameObject panel)
        {
            // The preset row heads the returned column, and each quality category appends its row
            // after it.
            Component preset = Selector(panel, "QualityPreset", "GRAPHICS QUALITY");
            var carousels = new object[QualityTypes.Length];
            var column = new System.Collections.Generic.List<Component> { preset };
            for (int i = 0; i < QualityTypes.Length; i++)
            {
                // A row's name joins the category and "Quality", and its label is the category in
                // capitals: "Shadow" gives ShadowQuality, labelled SHADOW.
                Component selector = Selector(panel, QualityTypes[i] + "Quality", QualityTypes[i].ToUpperInvariant());
                column.Add(selector);
                // Each carousel entry pairs its category's selector with four options, one per
                // level. Each option is labelled by OPTIONS_QUALITY_ plus the level in capitals,
                // so Ultra gives OPTIONS_QUALITY_ULTRA.
                carousels[i] = F(("Type", QualityTypes[i]), ("Selector", selector), ("Options", Array.ConvertAll(Levels, level =>
                    (object)F(("Level", level), ("Label", Key("OPTIONS_QUALITY_" + level.ToUpperInvariant()))))));
            }
            Component fullscreen = Selector(panel, "DisplayMode", "DISPLAY MODE"), resolution = Selector(panel, "Resolution", "RESOLUTION");
            // The refresh rate row sits under a root of its own, and the panel receives both the
            // root and the selector.
            GameObject refreshRateRoot = Obj("RefreshRateRoot", panel.transform, true);
            Component refreshRate = Selector(refreshRateRoot, "RefreshRate", "REFRESH RATE");
            Component vsync = Selector(panel, "VSync", "VERTICAL SYNC");
            // The two frame limiters live under separate roots: a selector under
            // FpsLimiterVsyncRoot and a slider under FpsLimiterNoVsyncRoot.
            GameObject vsyncLimiterRoot = Obj("FpsLimiterVsyncRoot", panel.transform, true), noVsyncLimiterRoot = Obj("FpsLimiterNoVsyncRoot", panel.transform, true);
            Component vsyncLimiter = Selector(vsyncLimiterRoot, "FpsLimiter", "FRAME RATE");
            // The slider spans 0 to 300 FPS, so each of its twenty steps is worth 15. Its Unity
            // Slider is discarded through out _.
            Component noVsyncLimiter = Slider(noVsyncLimiterRoot, "FpsLimiter", "FRAME RATE", 0, 300, " FPS", out _);
            // The HDR selector and the calibration button each sit under a root of their own, and
            // both roots go to the panel.
            GameObject hdrSelectorRoot = Obj("HDRSelectorRoot", panel.transform, true), hdrSettingsRoot = Obj("HDRSettingsRoot", panel.transform, true);
            Component hdr = Selector(hdrSelectorRoot, "HDR", "HDR");
            Component graphicsMode = Selector(panel, "GraphicsMode", "GRAPHICS MODE");
            GameObject handheldRoot = Obj("HandheldGraphicsModeRoot", panel.transform, true);
            // The root is made inactive before its selector is built under it, so the handheld row
            // starts hidden.
            handheldRoot.SetActive(false);
            Component handheldMode = Selector(handheldRoot, "HandheldGraphicsMode", "HANDHELD GRAPHICS MODE");
            // Path tracing has a root for its row and a separate root for its separator, and both
            // go to the panel.
            GameObject pathTracingRoot = Obj("PathTracingRoot", panel.transform, true), pathTracingSeparator = Obj("PathTracingSeparatorRoot", panel.transform, true);
            Component pathTracing = Selector(pathTracingRoot, "PathTracing", "PATH TRACING");
            Component upscaler = Selector(panel, "Upscaler", "UPSCALER");
            // Each upscaler mode selector and the ray reconstruction selector sit under their own
            // root, which the panel receives next to the selector.
            GameObject dlssRoot = Obj("DLSSRoot", panel.transform, true), xessRoot = Obj("XeSSRoot", panel.transform, true);
            GameObject fsrRoot = Obj("FSRRoot", panel.transform, true), rayReconstructionRoot = Obj("RayReconstructionRoot", panel.transform, true);
            Component dlss = Selector(dlssRoot, "DLSS", "DLSS"), xess = Selector(xessRoot, "XeSS", "XESS"), fsr = Selector(fsrRoot, "FSR", "FSR");
            Component rayReconstruction = Selector(rayReconstructionRoot, "RayReconstruction", "RAY RECONSTRUCTION");
            // The panel component is kept because the calibration button below calls its
            // OnHDRCalibrationButtonPressed. The graphics mode keys include a balanced entry,
            // matching _graphicsModeHasBalancedOption = true. The preset keys start with custom,
            // so Low to Ultra sit at indices 1 to 4.
            Component video = AddWired(panel, "Drasario.GCU3.UI.OptionPanelVideo", 3,
                ("_qualityCarousels", carousels), ("_qualityPresetSelector", preset),
                ("_fullscreenSelector", fullscreen), ("_resolutionSelector", resolution), ("_refreshRateSelector", refreshRate), ("_VsyncSelector", vsync),
                ("_fpsLimiterSelectorVsync", vsyncLimiter), ("_fpsLimiterSelectorNoVsync", noVsyncLimiter), ("_HDRSelector", hdr),
                ("_fpsLimiterVsyncRoot", vsyncLimiterRoot), ("_fpsLimiterNoVsyncRoot", noVsyncLimiterRoot), ("_hdrSelectorRoot", hdrSelectorRoot),
                ("_hdrSettingsRoot", hdrSettingsRoot), ("_refreshRateRoot", refreshRateRoot),
                ("_graphicsModeHasBalancedOption", true), ("_graphicsModeSelector", graphicsMode), ("_handheldGraphicsModeSelector", handheldMode),
                ("_pathTracingSelector", pathTracing), ("_pathTracingRoot", pathTracingRoot), ("_pathTracingSeparatorRoot", pathTracingSeparator),
                ("_rayReconstructionSelector", rayReconstruction), ("_rayReconstructionRoot", rayReconstructionRoot),
                ("_upscalerSelector", upscaler), ("_DLSSSelector", dlss), ("_XeSSSelector", xess), ("_FSRSelector", fsr),
                ("_DLSSRoot", dlssRoot), ("_XeSSRoot", xessRoot), ("_FSRRoot", fsrRoot),
                ("_OnOffLocalizedStringsList", Strings("OPTIONS_OFF", "OPTIONS_ON")),
                ("_presetLocalizedStringsList", Strings("OPTIONS_QUALITY_CUSTOM", "OPTIONS_QUALITY_LOW", "OPTIONS_QUALITY_MEDIUM", "OPTIONS_QUALITY_HIGH", "OPTIONS_QUALITY_ULTRA")),
                ("_fullscreenLocalizedStringsList", Strings("OPTIONS_DISPLAY_FULLSCREEN", "OPTIONS_DISPLAY_BORDERLESS", "OPTIONS_DISPLAY_WINDOWED")),
                ("_graphicsModeLocalizedStringsList", Strings("OPTIONS_GRAPHICS_MODE_PERFORMANCE", "OPTIONS_GRAPHICS_MODE_BALANCED", "OPTIONS_GRAPHICS_MODE_QUALITY")),
                ("_handheldGraphicsModeLocalizedStringsList", Strings("OPTIONS_GRAPHICS_MODE_PERFORMANCE", "OPTIONS_GRAPHICS_MODE_BALANCED",
                    "OPTIONS_GRAPHICS_MODE_QUALITY", "OPTIONS_GRAPHICS_MODE_BATTERY")),
                ("_resolutionScalingStringsList", Strings("OPTIONS_UPSCALER_NONE", "OPTIONS_UPSCALER_TAA", "OPTIONS_UPSCALER_XESS", "OPTIONS_UPSCALER_DLSS", "OPTIONS_UPSCALER_FSR")),
                ("_DLSSLocalizedStringsList", Strings("OPTIONS_UPSCALING_ULTRA_PERFORMANCE", "OPTIONS_UPSCALING_PERFORMANCE", "OPTIONS_UPSCALING_BALANCED",
                    "OPTIONS_UPSCALING_QUALITY", "OPTIONS_UPSCALING_DLAA")),
                ("_XeSSLocalizedStringsList", Strings("OPTIONS_UPSCALING_ULTRA_PERFORMANCE", "OPTIONS_UPSCALING_PERFORMANCE", "OPTIONS_UPSCALING_BALANCED",
                    "OPTIONS_UPSCALING_QUALITY", "OPTIONS_UPSCALING_ULTRA_QUALITY", "OPTIONS_UPSCALING_ULTRA_QUALITY_PLUS", "OPTIONS_UPSCALING_NATIVE_AA")),
                ("_FSRLocalizedStringsList", Strings("OPTIONS_UPSCALING_ULTRA_PERFORMANCE", "OPTIONS_UPSCALING_PERFORMANCE", "OPTIONS_UPSCALING_BALANCED",
                    "OPTIONS_UPSCALING_QUALITY", "OPTIONS_UPSCALING_NATIVE_AA")));
            // The HDR settings' button opens the HDR calibration menu.
            Button(hdrSettingsRoot, "CalibrationButton", "HDR CALIBRATION", video, "OnHDRCalibrationButtonPressed");
            // The column holds the preset, the ten categories and six display rows, seventeen in
            // all. It leaves out the rows under optional roots (refresh rate, HDR, handheld, path
            // tracing, the upscaler modes, ray reconstruction) and the slider limiter.
            column.AddRange(new[] { fullscreen, resolution, vsync, vsyncLimiter, graphicsMode, upscaler });
            return Selectables(column.ToArray());
        }

        /// <summary>The shared graphics assets (on their object of the root scene): a preset for each level of quality,
        /// every category at that level.</summary>
        public static void GraphicsSharedAssets(GameObject gameObject)
        {
            // There is one preset entry per level, in the order of Levels.
            var entries = new object[Levels.Length];
            for (int i = 0; i < Levels.Length; i++)
            {
                // Preset numbers start at 1, so Low is 1 and Ultra is 4. These are the indices the
                // video panel's preset keys give those levels after custom at 0.
                var preset = new System.Collections.Generic.List<(string, object)> { ("QualityPreset", i + 1), ("Quality", Levels[i]) };
                // Every category takes the preset's level: the Ultra preset sets ShadowQuality
                // through MirrorsQuality all to Ultra.
                foreach (string type in QualityTypes) preset.Add((type + "Quality", Levels[i]));
                entries[i] = F(("PresetType", i + 1), ("Preset", Asset("Drasario.GCU3.Graphics.GCU3GraphicsPreset", ("_preset", F(preset.ToArray())))));
            }
            // The graphics presets go on the object the caller passes, which RootScene creates as
            // GCU3GraphicsSharedAssets.
            Add(gameObject, "Drasario.GCU3.Graphics.GCU3GraphicsSharedAssets", ("GraphicsPresets", entries));
        }

        /// <summary>The keyboard panel: the keys' help (its code reads no control of its own).</summary>
        public static Selectable[] Keyboard(GameObject panel)
        {
            AddWired(panel, "Drasario.GCU3.UI.OptionPanelKeyboard", 3);
            // The empty array adds no keyboard control to the navigable list.
            return new Selectable[0];
        }

        /// <summary>A row: its label and its option selector (its left and right buttons and its text).</summary>
        internal static Component Selector(GameObject parent, string name, string label)
        {
            // A row holds a Label text, then a Selector child carrying the option selector. That
            // selector's main text is a Value text placed on the row.
            GameObject row = Obj(name, parent.transform, true);
            Text(row, "Label", label);
            // The selector is wired first, so its _localizedMainText can be read back on the next
            // line.
            Component selector = AddWired(Obj("Selector", row.transform, true), "Drasario.GCU3.UI.OptionSelector", 2, ("_mainText", Text(row, "Value", "")));
            // A localized text sits on the text it fills.
            Add(Get(selector, "_localizedMainText") is Component localized ? localized.gameObject : null, "TMPro.TextMeshProUGUI");
            return selector;
        }

        /// <summary>A slider row from min to max (in whole steps of a twentieth), its value shown with the suffix.</summary>
        private static Component Slider(GameObject panel, string name, string label, float min, float max, string suffix, out Slider slider)
        {
            // A slider row holds a Label text, a Slider child, and the value component on the row
            // with a Value text.
            GameObject row = Obj(name, panel.transform, true);
            Text(row, "Label", label);
            // The Unity slider always runs from 0 to 20 in whole numbers, whatever min and max
            // are, and the value component receives the real range.
            slider = (Slider)Add(Obj("Slider", row.transform, true), "UnityEngine.UI.Slider", ("m_MinValue", 0f), ("m_MaxValue", 20f), ("m_WholeNumbers", true));
            // The coefficient is the span of one of the twenty steps: 0 to 300 gives 15, and 180
            // to 1080 gives 45. Both _minValue and _additionalValue take min, and _digitsAfterZero
            // is 0.
            return Add(row, "Drasario.GCU3.UI.GCU3SliderValue", ("_slider", slider), ("_text", Text(row, "Value", "")),
                ("_minValue", min), ("_additionalValue", min), ("_coefficient", (max - min) / 20f), ("_maxValue", max), ("_suffix", suffix), ("_digitsAfterZero", 0));
        }

        /// <summary>An on/off choice on the selector: on first, off second.</summary>
        internal static Component Toggle(Component selector, string on, string off) => Add(selector.gameObject, "Drasario.GCU3.UI.ToggleOptionSelector",
            ("_optionSelector", selector), ("_firstIndexValue", true), ("_onLocalizedString", Key(on)), ("_offLocalizedString", Key(off)));

        /// <summary>
        /// The profile object is named after the text following the key's last underscore, so
        /// OPTIONS_GAMEPAD_PRESET_2 gives "2". The full key becomes its profile name.
        /// </summary>
        private static Component Profile(GameObject scheme, string key) =>
            Add(Obj(key.Substring(key.LastIndexOf('_') + 1), scheme.transform, true), "Drasario.GCU3.UI.GamepadProfile", ("_profileName", Key(key)));

        /// <summary>
        /// Every localized string in these panels is a field set holding only its key, as
        /// _identifier.
        /// </summary>
        internal static Fields Key(string identifier) => F(("_identifier", identifier));

        /// <summary>
        /// The keys keep their written order, so each list's indices follow the order given at its
        /// call.
        /// </summary>
        internal static object[] Strings(params string[] keys) => Array.ConvertAll(keys, k => (object)Key(k));

        /// <summary>
        /// Throws InvalidCastException for any component that does not derive from Selectable.
        /// </summary>
        internal static Selectable[] Selectables(params Component[] selectors) => Array.ConvertAll(selectors, s => (Selectable)s);
    }
}
