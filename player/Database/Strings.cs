// The English strings of the localization catalog in Database.db (LocalizationData): each key that the shipped
// data, the player's prefabs and the game's code name, with its text.
namespace Drasario.Player
{
    public static class Strings
    {
        public static readonly (string key, string text)[] English =
        {
            // The free play's race: its country, topology, track, race mode and sections, and its vehicles.
            ("COUNTRY_FRANCE", "France"),
            ("COUNTRY_JAPAN", "Japan"),
            ("TOPOLOGY_FRANCE", "French Countryside"),
            ("TRACK_FRANCE", "Circuit de France"),
            ("RACEMODE_CLASSIC", "Classic Race"),
            ("RACEMODE_CLASSIC_OBJECTIVE", "Cross the line first to win."),
            ("TOOLTIP_TIMETRIAL_GAMEMODE", "Race alone against the clock and beat your best lap."),
            ("FREEPLAY_SPRINT", "Sprint"),
            ("FREEPLAY_LOOP", "Loop"),
            ("FREEPLAY_HIGHWAY", "Highway"),
            ("VEHICLE_ROADSTER", "Roadster"),
            ("VEHICLE_COUPE", "Coupe"),
            ("VEHICLE_SELECTION_CONFIRM", "Race with this vehicle?"),
            ("COMMON_ARE_YOU_SURE", "Are you sure?"),
            ("COMMON_YES", "Yes"),
            ("COMMON_NO", "No"),
            ("COMMON_PLAYER_NB", "Player %%playerNumber%%"),
            ("DEVICE_ATTRIBUTION_CONNECT", "Press a key or a button on your own device to join."),
            ("RACE_FINISHED", "Finished!"),

            // The options' panels: their choices.
            ("LANGUAGE_ENGLISH", "English"),
            ("OPTIONS_ON", "On"),
            ("OPTIONS_OFF", "Off"),
            ("OPTIONS_ASSIST_OFF", "Off"),
            ("OPTIONS_ASSIST_LOW", "Low"),
            ("OPTIONS_ASSIST_MEDIUM", "Medium"),
            ("OPTIONS_ASSIST_HIGH", "High"),
            ("OPTIONS_GEARBOX_AUTOMATIC", "Automatic"),
            ("OPTIONS_GEARBOX_MANUAL", "Manual"),
            ("OPTIONS_UNITS_METRIC", "Metric (km, km/h)"),
            ("OPTIONS_UNITS_IMPERIAL", "Imperial (mi, mph)"),
            ("OPTIONS_QUALITY_CUSTOM", "Custom"),
            ("OPTIONS_QUALITY_LOW", "Low"),
            ("OPTIONS_QUALITY_MEDIUM", "Medium"),
            ("OPTIONS_QUALITY_HIGH", "High"),
            ("OPTIONS_QUALITY_ULTRA", "Ultra"),
            ("OPTIONS_DISPLAY_FULLSCREEN", "Fullscreen"),
            ("OPTIONS_DISPLAY_BORDERLESS", "Borderless window"),
            ("OPTIONS_DISPLAY_WINDOWED", "Windowed"),
            ("OPTIONS_GRAPHICS_MODE_PERFORMANCE", "Favour frame rate"),
            ("OPTIONS_GRAPHICS_MODE_BALANCED", "Balanced"),
            ("OPTIONS_GRAPHICS_MODE_QUALITY", "Favour image quality"),
            ("OPTIONS_GRAPHICS_MODE_BATTERY", "Save battery"),
            ("OPTIONS_UPSCALER_NONE", "None"),
            ("OPTIONS_UPSCALER_TAA", "TAA"),
            ("OPTIONS_UPSCALER_XESS", "XeSS"),
            ("OPTIONS_UPSCALER_DLSS", "DLSS"),
            ("OPTIONS_UPSCALER_FSR", "FSR"),
            ("OPTIONS_UPSCALING_ULTRA_PERFORMANCE", "Ultra performance"),
            ("OPTIONS_UPSCALING_PERFORMANCE", "Performance"),
            ("OPTIONS_UPSCALING_BALANCED", "Balanced"),
            ("OPTIONS_UPSCALING_QUALITY", "Quality"),
            ("OPTIONS_UPSCALING_ULTRA_QUALITY", "Ultra quality"),
            ("OPTIONS_UPSCALING_ULTRA_QUALITY_PLUS", "Ultra quality plus"),
            ("OPTIONS_UPSCALING_NATIVE_AA", "Native resolution, anti-aliased"),
            ("OPTIONS_UPSCALING_DLAA", "DLAA"),
        };
    }
}
