/*
 * Chooses which loaded scene becomes active when a game mode loads. A configured priority list is
 * checked first, and the base manager's choice is used only when none of its scenes is loaded. It
 * can also build a lookup from each topology catalog entry's scene name to a copy of its
 * additional scenes, returning null when the database or catalog is not ready. Required scene
 * population is left to the base implementation.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;
using UnityEngine;
using UnityEngine.SceneManagement;
using Logger = Drasario.Common.Logger;
using Object = UnityEngine.Object;

namespace Drasario.GCU3.Game
{
	[UseVisualElements]
    public sealed class GCU3GameModeManager : Core.Game.GameModeManager
    {
        /// <summary>
        /// Priority order matters: earlier entries beat later ones whenever several of them are
        /// loaded.
        /// </summary>
        [SerializeField, Scene(true)] private List<string> _preferredActiveScenes = new ();

        private Dictionary<string, List<string>> _topologiesTerrainScenes;
        
        // Singletons -----------------------------------------------
        
        public static new GCU3GameModeManager Instance => Core.Game.GameModeManager.Instance as GCU3GameModeManager;

        // Inherited methods ----------------------------------------
        
        protected override void PopulateRequiredScenes(Core.Game.GameModeInfo gameModeInfo, ref List<string> mandatoryScenes, ref List<string> optionalScenes)
        {
            base.PopulateRequiredScenes(gameModeInfo, ref mandatoryScenes, ref optionalScenes);
        }

        protected override string ComputeActiveScene(in IReadOnlyList<Scene> loadedScenes, in IReadOnlyList<string> requiredScenes, in Core.Game.ProjectSpecificGameMode gameModeType, in Core.Game.GameModeRule rule)
        {
            // A null list counts as empty, so the loop is skipped and the base choice is used.
            int preferredsCount = _preferredActiveScenes?.Count ?? 0;
            for (int i = 0; i < preferredsCount; i++)
            {
                string preferredSceneName = _preferredActiveScenes[i];
                // The outer loop walks the preference list, so priority follows this list and not
                // load order: with preferences [A, B] and loaded scenes [B, A], A is returned.
                for (int lsIndex = 0; lsIndex < loadedScenes.Count; lsIndex++)
                {
                    if (preferredSceneName == loadedScenes[lsIndex].name)
                    {
                        return preferredSceneName;
                    }
                }
            }
            return base.ComputeActiveScene(in loadedScenes, in requiredScenes, in gameModeType, in rule);
        }
        
        // Specific methods -----------------------------------------

        private Dictionary<string, List<string>> CreateTerrainScenesCache()
        {
            // Null means the data is not available yet, both here and when the catalog is missing
            // or not loaded.
            if (!DatabaseManager.HasInstance)
            {
                return null;
            }
            
            TopologiesCatalog topologiesCatalog = DatabaseManager.Instance.GetCatalog<TopologiesCatalog>();
            if (topologiesCatalog == null || !topologiesCatalog.IsCatalogLoaded)
            {
                return null;
            }

            Dictionary<string, List<string>> result = new ();
            foreach (TopologyDescription description in topologiesCatalog.Data.Descriptions)
            {
                var additionalScenes = description.AdditionalScenes;
                // Entries without additional scenes or with a blank scene name are left out;
                // Dictionary.Add throws if two descriptions share a scene name.
                if(additionalScenes is {Count: > 0} && !description.SceneName.IsNullOrWhiteSpace())
                {
                    result.Add(description.SceneName, new List<string>(description.AdditionalScenes));
                }
            }

            return result;
        }
    }
}
