/*
 * Logger tag types passed as type arguments to the generic logging calls, as in
 * LogError<GameTags>. The nested classes give finer tags under the same outer one.
 */
using Drasario.Common;

namespace Drasario.Game
{
    public sealed class GameTags : ILoggerTag 
    {
        public sealed class Save : ILoggerTag 
        {
        }

        public sealed class Module : ILoggerTag 
        {
        }

        public sealed class PhotoMode : ILoggerTag 
        {
        }

        public sealed class OnBoarding : ILoggerTag 
        {
        }

        public sealed class Camera : ILoggerTag 
        {
        }

        public sealed class TransformDispatcher : ILoggerTag 
        {
        }

        public sealed class CameraManager : ILoggerTag 
        {
        }

        public sealed class GameController : ILoggerTag 
        {
        }
    }
}
