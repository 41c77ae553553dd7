/*
 * Configuration entry for the achievement catalog, holding a serialized version number and a fixed
 * label.
 */
using Drasario.Core.FileSystem;
using Drasario.Serialization;

namespace Drasario.Common.Objectives
{
    public class GameCenterAchievementConfiguration : IDescription
    {
        const string _label = "GameCenterSystem Configuration";
        [DtdSerializeField]
        int _currentVersion;
    }
}
