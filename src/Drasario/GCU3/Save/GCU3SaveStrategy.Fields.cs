/*
 * Declares one private reference per save module type as fields of a sealed partial class. Nothing
 * here assigns them, so each stays null until another part of the class sets it. Most module types
 * come from the Game.Save namespace. MyDorvoliaSaveModule comes from the MyDorvolia namespace
 * instead.
 */
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.MyDorvolia;

namespace Drasario.GCU3.Save
{
    /// <summary>
    /// The modules that <see cref="GCU3SaveStrategy"/> creates in Initialize, one field each.
    /// </summary>
    public sealed partial class GCU3SaveStrategy
    {
        private GCU3PlayerSaveModule _playerSaveModule;
        private GCU3AnalyticsSaveModule _analyticsSaveModule;
        private GCU3AchievementsSaveModule _achievementsSaveModule;
        private GCU3OnBoardingSaveModule _onBoardingSaveModule;
        private GCU3StoryProgressionSaveModule _progressionSaveModule;
        private GCU3StaticPerformanceShopSaveModule _staticPerformanceShopSaveModule;
        private GCU3EditablePerformanceShopSaveModule _editablePerformanceShopSaveModule;
        private GCU3ScoresSaveModule _scoresSaveModule;
        private GCU3OptionsSaveModule _optionsSaveModule;
        private GCU3GraphicsSaveModule _graphicsSaveModule;
        private GCU3DisplayedElementsSaveModule _displayedElementsSaveModule;
        /// <summary>
        /// The one field whose module type is not prefixed GCU3.
        /// </summary>
        private MyDorvoliaSaveModule _myDorvoliaSaveModule;
        private GCU3FreePlayEngineDistanceSaveModule _freePlayEngineDistanceSaveModule;
    }
}
