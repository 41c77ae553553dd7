/*
 * Groups a game controller config with actor controller settings for one player. The config can be
 * replaced after construction, while the settings stay as passed to the constructor.
 */
using Drasario.Game.Actor.Controller;

namespace Drasario.Racing.Game
{
    public class PlayerControls
    {
        private GameControllerConfig _gameControllerConfig;
        private ActorControllerSettings _actorControllerSettings;

        public GameControllerConfig GameControllerConfig
        {
            get => _gameControllerConfig;
            set => _gameControllerConfig = value;
        }

        public ActorControllerSettings ActorControllerSettings => _actorControllerSettings;

        public PlayerControls(GameControllerConfig gameControllerConfig, ActorControllerSettings actorControllerSettings)
        {
            _gameControllerConfig = gameControllerConfig;
            _actorControllerSettings = actorControllerSettings;
        }
    }
}
