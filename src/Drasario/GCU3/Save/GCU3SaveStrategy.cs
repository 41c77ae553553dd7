/*
 * Builds the list of save modules for this game on top of the base save strategy, and releases
 * them when the strategy is nullified. Initialize first reads the settings asset, then asks the
 * base for its modules and appends one module of each kind in a fixed order. Each module gets this
 * strategy and, except for the achievements and onboarding modules, its own settings object from
 * that asset. OnNullify drops the module references again before passing control to the base.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Game.Save;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.MyDorvolia;

namespace Drasario.GCU3.Save
{
    public sealed partial class GCU3SaveStrategy : SaveStrategy<GCU3SaveStrategy>
    {
        /// <summary>
        /// Clears the same thirteen module references that Initialize sets, so the strategy keeps
        /// no hold on them.
        /// </summary>
        protected override void OnNullify()
        {
            _playerSaveModule                      = null;
            _analyticsSaveModule                   = null;
            _achievementsSaveModule                = null;
            _onBoardingSaveModule                  = null;
            _progressionSaveModule                 = null;
            _staticPerformanceShopSaveModule       = null;
            _editablePerformanceShopSaveModule     = null;
            _scoresSaveModule                      = null;
            _optionsSaveModule                     = null;
            _graphicsSaveModule                    = null;
            _displayedElementsSaveModule           = null;
            _myDorvoliaSaveModule                     = null;
            _freePlayEngineDistanceSaveModule = null;

            // Called after the fields are cleared, so the base cleanup runs last.
            base.OnNullify();
        }
        
        /// <summary>
        /// Returns the base modules followed by thirteen of this game's modules, for example player
        /// first and free-play engine distance last.
        /// </summary>
        protected override async Task<List<ISaveModule>> Initialize()
        {
            // Must come before the constructors below, which all read their settings from this
            // field.
            _settings = GCU3SaveStrategySettings.Instance;
            // If the base returns null, a new empty list is used, so the Add calls below cannot
            // fail on a null list.
            var modules = await base.Initialize() ?? new List<ISaveModule>();
            // Each assignment both keeps the module in its field for OnNullify and adds it to the
            // returned list.
            modules.Add(_playerSaveModule                      = new GCU3PlayerSaveModule(this, _settings.PlayerSaveModuleSettings));
            modules.Add(_analyticsSaveModule                   = new GCU3AnalyticsSaveModule(this, _settings.AnalyticsSaveModuleSettings));
            modules.Add(_achievementsSaveModule                = new GCU3AchievementsSaveModule(this));
            modules.Add(_onBoardingSaveModule                  = new GCU3OnBoardingSaveModule(this));
            modules.Add(_progressionSaveModule                 = new GCU3StoryProgressionSaveModule(this, _settings.ProgressionSaveModuleSettings));
            modules.Add(_staticPerformanceShopSaveModule       = new GCU3StaticPerformanceShopSaveModule(this, _settings.PerformanceShopSaveModuleSettings));
            // Gets the same settings object as the static performance shop module on the line
            // above.
            modules.Add(_editablePerformanceShopSaveModule     = new GCU3EditablePerformanceShopSaveModule(this, _settings.PerformanceShopSaveModuleSettings));
            modules.Add(_scoresSaveModule                      = new GCU3ScoresSaveModule(this, _settings.ScoresSaveModuleSettings));
            modules.Add(_optionsSaveModule                     = new GCU3OptionsSaveModule(this, _settings.OptionsSaveModuleSettings));
            modules.Add(_graphicsSaveModule                    = new GCU3GraphicsSaveModule(this, _settings.GraphicsSaveModuleSettings));
            modules.Add(_displayedElementsSaveModule           = new GCU3DisplayedElementsSaveModule(this, _settings.DisplayedElementsSaveModuleSettings));
            modules.Add(_myDorvoliaSaveModule                     = new MyDorvoliaSaveModule(this, _settings.MyDorvoliaSaveModuleSettings));
            modules.Add(_freePlayEngineDistanceSaveModule = new GCU3FreePlayEngineDistanceSaveModule(this, _settings.FreePlayEngineDistanceSaveModuleSettings));

            // The caller receives the list in insertion order, base modules first.
            return modules;
        }

        /// <summary>
        /// Holds the settings asset once Initialize has run.
        /// </summary>
        private                GCU3SaveStrategySettings _settings           = default;

    }
}
