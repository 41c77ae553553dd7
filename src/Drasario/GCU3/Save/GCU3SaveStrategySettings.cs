/*
 * Holds the settings for each save module in one Unity asset that is reached as a singleton. The
 * save strategy reads its Instance and hands each property to the matching module when that module
 * is constructed. Values are set on the asset and serialised by Unity. Code only reads them, since
 * every property is read-only.
 */
using Drasario.Common;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.MyDorvolia;
using UnityEngine;

namespace Drasario.GCU3.Save
{
    /// <summary>
    /// A single shared asset, found through the Instance property, gives every save module of a run
    /// the same settings.
    /// </summary>
    public sealed class GCU3SaveStrategySettings : SingletonScriptableObject<GCU3SaveStrategySettings>
    {
        /// <summary>
        /// Each property returns the field set on the asset, or null if that field was left empty.
        /// </summary>
        public GCU3PlayerSaveModuleSettings PlayerSaveModuleSettings => _playerSaveModuleSettings;
        public GCU3AnalyticsSaveModuleSettings AnalyticsSaveModuleSettings => _analyticsSaveModuleSettings;

        public GCU3StoryProgressionSaveModuleSettings ProgressionSaveModuleSettings => _progressionSaveModuleSettings;

        /// <summary>
        /// Read for both the static and the editable performance shop modules, so one value
        /// configures both.
        /// </summary>
        public GCU3PerformanceShopSaveModuleSettings PerformanceShopSaveModuleSettings => _performanceShopSaveModuleSettings;

        public GCU3ScoresSaveModuleSettings ScoresSaveModuleSettings => _scoresSaveModuleSettings;

        public GCU3OptionsSaveModuleSettings OptionsSaveModuleSettings => _optionsSaveModuleSettings;

        public GCU3GraphicsSaveModuleSettings GraphicsSaveModuleSettings => _graphicsSaveModuleSettings;

        public GCU3DisplayedElementsSaveModuleSettings DisplayedElementsSaveModuleSettings => _displayedElementsSaveModuleSettings;

        public GCU3MyDorvoliaSaveModuleSettings MyDorvoliaSaveModuleSettings => _myDorvoliaSaveModuleSettings;

        public GCU3FreePlayEngineDistanceSaveModuleSettings FreePlayEngineDistanceSaveModuleSettings => _freePlayEngineDistanceSaveModuleSettings;


        /// <summary>
        /// Private but marked SerializeField, so Unity saves it with the asset and it can be set in
        /// the Inspector.
        /// </summary>
        [SerializeField] private GCU3PlayerSaveModuleSettings _playerSaveModuleSettings;
        [SerializeField] private GCU3AnalyticsSaveModuleSettings _analyticsSaveModuleSettings;
        [SerializeField] private GCU3StoryProgressionSaveModuleSettings _progressionSaveModuleSettings;
        [SerializeField] private GCU3PerformanceShopSaveModuleSettings _performanceShopSaveModuleSettings;
        [SerializeField] private GCU3ScoresSaveModuleSettings _scoresSaveModuleSettings;
        [SerializeField] private GCU3OptionsSaveModuleSettings _optionsSaveModuleSettings;
        [SerializeField] private GCU3GraphicsSaveModuleSettings _graphicsSaveModuleSettings;
        [SerializeField] private GCU3DisplayedElementsSaveModuleSettings _displayedElementsSaveModuleSettings;
        [SerializeField] private GCU3MyDorvoliaSaveModuleSettings _myDorvoliaSaveModuleSettings;
        [SerializeField] private GCU3FreePlayEngineDistanceSaveModuleSettings _freePlayEngineDistanceSaveModuleSettings;
    }
}
