/*
 * Empty settings base that ties game-mode settings to vehicle modes.
 */
using Drasario.Core.Game;

namespace Drasario.Racing.Game
{
    public abstract class IVehicleGameModeSettings : IGameModeSettings
    {

    }
}
