/*
 * Works out which vehicle models the car dealer offers, at game mode pre-start. Completed chapters
 * are read from the story progression save. For each book in the story catalog, the car group
 * unlocked by its current chapter and by each completed chapter is collected. Each vehicle model
 * tagged with any collected group id goes into AvailableVehicleModelUIds, which
 * CarDealerStationModule consults when choosing between a vehicle and a cover.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Racing.Catalogs;
using System.Collections.Generic;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;

namespace Drasario.GCU3.GameModes.CarDealer
{
    public sealed class CarDealerVehicleMapperModule : IGameModeModule
    {
        public List<UniqueId> AvailableVehicleModelUIds => _availableVehicleModelUIds;

        /// <summary>
        /// Starts empty and only grows through BuildMaps.
        /// </summary>
        private List<UniqueId> _availableVehicleModelUIds = new List<UniqueId>();
        
        public CarDealerVehicleMapperModule(IGameMode gameMode) : base(gameMode) { }

        public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);

            BuildMaps();
        }

        private void BuildMaps()
        {
            /// Get all chapters already completed
            var completedChapters = new List<UniqueId>();
            var books = TrueSingleton<GCU3SaveStrategy>.Instance
                .GetModule<GCU3StoryProgressionSaveModule>().StoryProgressionSaveData.Books;
            foreach (var book in books)
            {
                foreach (var chapter in book.Chapters)
                {
                    if (chapter.CompletionState == CompletionState.Completed)
                    {
                        completedChapters.Add(chapter.UniqueId);
                    }
                }
            }
            
            /// Building availability car groups uid list
            var availabilityCarGroupUids = new List<UniqueId>();
            foreach (var bookDescription in DatabaseManager.Instance.GetCatalog<StoryCatalog>().Data.Descriptions)
            {
                // Adding the current chapter of the book
                var bookUniqueId = bookDescription.UniqueId;
                // The current chapter's group counts even though that chapter is not completed, so
                // cars of the chapter in progress are available too.
                if (GCU3StoryProgressionHelper.TryGetCurrentChapterDescription(in bookUniqueId, out var currentChapter))
                {
                    availabilityCarGroupUids.Add(currentChapter.CarGroupUnlockedUId);
                }
                foreach (var chapter in bookDescription.Chapters)
                {
                    // Completed chapters are matched by unique id against the save, so a group can
                    // be collected more than once.
                    if (completedChapters.Contains(chapter.UniqueId))
                    {
                        availabilityCarGroupUids.Add(chapter.CarGroupUnlockedUId);
                    }
                }
            }

            /// Building available vehicles UId
            foreach (var vehicleDescription in DatabaseManager.Instance.GetCatalog<VehicleCatalog>().Data.Descriptions)
            {
                foreach (VehicleModel model in vehicleDescription.Models)
                {
                    foreach (var availabilityCarGroupUId in availabilityCarGroupUids)
                    {
                        // The break stops at the first matching group, so a model is added at most
                        // once per run even when several collected groups tag it.
                        if (model.TagCollection.ContainsTag(availabilityCarGroupUId))
                        {
                            _availableVehicleModelUIds.Add(model.UniqueId);
                            break;
                        }
                    }
                }
            }
        }
    }
}
