/*
 * Deletable game mode data that can produce a copy of itself through Clone.
 */
using Drasario.Common;

namespace Drasario.Core.Game
{
    public interface IGameModeData : IDeletable
    {
        IGameModeData Clone();
    }
}
