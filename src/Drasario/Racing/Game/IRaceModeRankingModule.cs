/*
 * Abstract base for race ranking modules attached to a game mode; it only passes the game mode to
 * its base.
 */
using System;
using UnityEngine;
using Drasario.DOTS;
using Drasario.Common;
using Drasario.Core.Game;
using Object = UnityEngine.Object;
using Drasario.Racing.Racer;

namespace Drasario.Racing.Game
{
    public abstract class IRaceModeRankingModule : IGameModeModule
    {
        public IRaceModeRankingModule(IGameMode gameMode) : base(gameMode) { }
        
    }

}
