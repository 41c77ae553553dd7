using UnityEngine;

namespace Drasario.Core.Game
{
    /// <summary>
    /// Values are byte sized and deliberately skip some numbers; keep existing values as they are.
    /// </summary>
    public enum CommonGameModes : byte
    {
        VoidGameMode = 0,    //0
        StartGameMode = 3, //3
        /// <summary>
        /// Used by the platform licensor to force the app to quit for good.
        /// </summary>
        SavegameExplanatory = 4, //4 use by platform licensor to force definitive app quit
        PlayerRegistration = 5, //5
        MainMenu = 10,
    }
}
