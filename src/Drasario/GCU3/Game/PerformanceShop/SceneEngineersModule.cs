/*
 * Ties the engineers placed in a scene to the game mode's lifetime. At start it looks up the
 * mode's first EngineersPOIModule, then gives every engineer the zoning restriction and, if the
 * module was found, that module as its point-of-interest provider. At stop it sets both back to
 * null on every engineer.
 */
using System.Collections.Generic;

using Drasario.Core.Game;

using Drasario.GCU3.Game.Engineers;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public sealed class SceneEngineersModule : IGameModeModule
    {
        public SceneEngineersModule(
            IGameMode gameMode
            , IReadOnlyList<GCU3Engineer> sceneEngineers
            , IZoningRestriction zoningRestriction = null)
            : base(gameMode) 
        {
            _sceneEngineers = sceneEngineers;

            _zoningRestriction = zoningRestriction;
        }
        
        public override void Delete()
        {
            _zoningRestriction = null;
            _sceneEngineers = null;

            base.Delete();
        }

        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            // The module is looked up at start, and if none exists SetupSceneEngineer leaves each
            // engineer's provider unchanged.
            GameMode.TryGetFirstModuleOfType<EngineersPOIModule>(out _poiModule);

            if (_sceneEngineers == null)
                return;

            var totalCount = _sceneEngineers.Count;
            for (var engineerIt = 0; engineerIt < totalCount; engineerIt++)
            {
                var engineer = _sceneEngineers[engineerIt];
                SetupSceneEngineer(engineer);
            }
        }

        public override void OnGameModeStop()
        {
            if (_sceneEngineers != null)
            {
                foreach (var engineer in _sceneEngineers)
                {
                    // Null is passed for both settings, including to engineers whose provider was
                    // never set at start.
                    engineer.OverrideZoningRestriction(null);
                    engineer.SetPOIProvider(null);
                }
            }

            _poiModule = null;

            base.OnGameModeStop();
        }

        private void SetupSceneEngineer(GCU3Engineer engineer)
        {
            // A null restriction, which is the constructor default, is passed on unchanged.
            engineer.OverrideZoningRestriction(_zoningRestriction);

            if (_poiModule != null)
            {
                engineer.SetPOIProvider(_poiModule);
            }
        }
        
        private IZoningRestriction _zoningRestriction;
        
        private EngineersPOIModule _poiModule;
        private IReadOnlyList<GCU3Engineer> _sceneEngineers;
    }
}
