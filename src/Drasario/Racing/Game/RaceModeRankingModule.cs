/*
 * Keeps a LiveRanking in step with the race's racers and refreshes it every frame. At pre-start it
 * creates the ranking and, if a RacersManagementModule exists, subscribes so that generated racers
 * are initialized in the ranking and removed racers are taken out. Delete frees the ranking and
 * unsubscribes.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Racing.Racer;
using UnityEngine;

namespace Drasario.Racing.Game
{
    /// <summary>
    /// Handles ranking for a Race
    /// 
    /// The ranking contains all racers, including finished ones.
    /// </summary>
    public class RaceModeRankingModule : IRaceModeRankingModule
    {
        private LiveRanking _ranking;
        private RacersManagementModule _racersManagementModule;
        
        public LiveRanking Ranking => _ranking;
        
        public override bool HasUpdate
        {
            get { return true; }
        }

        public RaceModeRankingModule(IGameMode gameMode) : base(gameMode)
        {
        }
        
        public override void Delete()
        {
            base.Delete();
            
            if (_ranking != null)
            {
                _ranking.Delete();
                _ranking = null;
            }
            
            if(_racersManagementModule != null)
            {
                _racersManagementModule.RacerGenerated -= OnRacerGenerated;
                _racersManagementModule.RacerRemoved -= OnRacerRemoved;
                _racersManagementModule = null;
            }
        }
        
        public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);
            
            _ranking = new LiveRanking();
            // Without a RacersManagementModule the ranking is still created but no racers are ever
            // added to it.
            if (GameMode.TryGetFirstModuleOfType<RacersManagementModule>(out _racersManagementModule))
            {
                _racersManagementModule.RacerGenerated += OnRacerGenerated;
                _racersManagementModule.RacerRemoved += OnRacerRemoved;
            }
        }
        
        public override void Update(float deltaTime)
        {
            base.Update(deltaTime);
            
            // Guarded because Update may run before pre-start or after Delete has cleared the
            // ranking.
            if(_ranking != null)
                _ranking.UpdateRanking();
        }
        
        private void OnRacerGenerated(IRacer racer)
        {
            _ranking.InitRacer(racer);
        }
        
        private void OnRacerRemoved(IRacer racer)
        {
            _ranking.RemoveRacer(racer);
        }
        
        /// <summary>
        /// Virtual so derived ranking modules can decide winning differently from LiveRanking.
        /// </summary>
        protected virtual bool IsPlayerWinning()
        {
            return _ranking.IsPlayerWinning();
        }
    }
}
