/*
 * Declares a tree of empty sealed classes that implement ILoggerTag. None of them has members, so
 * each acts only as a distinct type, and nesting groups related tags under a parent tag.
 */
using Drasario.Common;

namespace Drasario.Core
{
    /// <summary>
    /// The outer CoreTags class also implements ILoggerTag, so it is a tag in its own right as well
    /// as the container for the others.
    /// </summary>
    public sealed class CoreTags : ILoggerTag
    {
        public sealed class Boot : ILoggerTag
        {
        } // Boot-related logs

        public sealed class Audio : ILoggerTag
        {
        } // Audio-related logs
        
        public sealed class Database : ILoggerTag
        {
        } // Database-related logs

        public sealed class DOTS : ILoggerTag
        {
        } // DOTS-related logs
        
        public sealed class GameMode : ILoggerTag
        {
        } // GameMode-related logs
        
        public sealed class Graphics : ILoggerTag
        {
        } // Graphic-related logs

        /// <summary>
        /// Inputs is both a tag and a group: its five nested device tags are reached as
        /// CoreTags.Inputs.Gamepad, CoreTags.Inputs.Touch and so on.
        /// </summary>
        public sealed class Inputs : ILoggerTag
        {
            public sealed class Gamepad : ILoggerTag
            {
            }
            
            public sealed class Haptics : ILoggerTag
            {
            }

            public sealed class Keyboard : ILoggerTag
            {
            }

            public sealed class Touch : ILoggerTag
            {
            }
            
            public sealed class Vibrations : ILoggerTag
            {
            }
        } // Input System-related logs
        
        public sealed class Language : ILoggerTag
        {
        } // Language selection

        public sealed class Localizations : ILoggerTag
        {
        } // Localization-related logs

        public sealed class Network : ILoggerTag
        {
        } // Multiplayer Network-related logs
        
        public sealed class RealTimeNetwork : ILoggerTag
        {
        } // Real Time Network-related logs

        /// <summary>
        /// RecordHandle and RecordHandler, declared next, differ by one letter but are separate,
        /// unrelated tag types.
        /// </summary>
        public sealed class RecordHandle : ILoggerTag
        {
        } // Record-related logs 
        
        public sealed class RecordHandler : ILoggerTag
        {
        } // RecordHandler-related logs

        public sealed class Savegame : ILoggerTag
        {
        } // Savegame-related logs
        
        public sealed class SceneLoad : ILoggerTag
        {
        } // Scene Loading-related logs

        public sealed class UI : ILoggerTag
        {
            /// <summary>
            /// Reached as CoreTags.UI.MenuContext, a tag distinct from its parent CoreTags.UI.
            /// </summary>
            public sealed class MenuContext : ILoggerTag
            {
            }
        } // Menu-related logs
    }
}
