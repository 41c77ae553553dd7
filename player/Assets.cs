// The assets that the build ships under Resources and that hold references to other assets, made in code
// as their asset files would hold them (the JSON resources of the stand-in hold no object references): the
// game's singleton settings, each at the Resources path it loads from.
using System.IO;
using System.Reflection;
using Drasario.Common;
using Drasario.Physics;
using UnityEngine;
using UnityEngine.StandIn;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class Assets
    {
        public static void Register()
        {
            // the physics material infos: a default template with no filter of its own
            Engine.RegisterResource(Path.Combine(Paths.SingletonScriptableObjectFolderName, "Singleton_" + typeof(PhysicsMaterialExtraInfosSingleton)), () =>
            {
                var singleton = ScriptableObject.CreateInstance<PhysicsMaterialExtraInfosSingleton>();
                typeof(PhysicsMaterialExtraInfosSingleton).GetField("_defaultPhysicsMaterialsExtraTemplate", BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(singleton, ScriptableObject.CreateInstance<PhysicsMaterialExtraInfosTemplate>());
                return singleton;
            });

            // the save strategy's settings: each save module's settings, at their defaults
            Singleton("Drasario.GCU3.Save.GCU3SaveStrategySettings",
                ("_playerSaveModuleSettings", Asset("Drasario.GCU3.Game.Save.GCU3PlayerSaveModuleSettings", ("_defaultCurrencies", Career.Prices.StartingCurrencies()))),
                ("_analyticsSaveModuleSettings", Asset("Drasario.GCU3.Game.Save.GCU3AnalyticsSaveModuleSettings")),
                ("_progressionSaveModuleSettings", Asset("Drasario.GCU3.Game.Save.GCU3StoryProgressionSaveModuleSettings")),
                ("_performanceShopSaveModuleSettings", Asset("Drasario.GCU3.Game.Save.GCU3PerformanceShopSaveModuleSettings",
                    ("_defaultJapanPerformanceShopGridSettings", PerformanceShopGrid(Career.ShopBuildings.JapanLayout())),
                    ("_defaultFrancePerformanceShopGridSettings", PerformanceShopGrid(Career.ShopBuildings.DefaultLayout())), ("_francePerformanceShopPermissionFlags", Career.ShopBuildings.FrancePermissions))),
                ("_scoresSaveModuleSettings", Asset("Drasario.GCU3.Game.Save.GCU3ScoresSaveModuleSettings")),
                ("_optionsSaveModuleSettings", Asset("Drasario.GCU3.Game.Save.GCU3OptionsSaveModuleSettings")),
                ("_graphicsSaveModuleSettings", Asset("Drasario.GCU3.Game.Save.GCU3GraphicsSaveModuleSettings")),
                ("_displayedElementsSaveModuleSettings", Asset("Drasario.GCU3.Game.Save.GCU3DisplayedElementsSaveModuleSettings")),
                ("_myDorvoliaSaveModuleSettings", Asset("Drasario.GCU3.MyDorvolia.GCU3MyDorvoliaSaveModuleSettings")),
                ("_freePlayEngineDistanceSaveModuleSettings", Asset("Drasario.GCU3.Game.Save.GCU3FreePlayEngineDistanceSaveModuleSettings")));

            // the vehicles' telemetry (their statistics): a standing start, and the radii of the three curves it rates
            Singleton("Drasario.Common.TelemetryConfigurationSingleton", ("StartWithBurn", false),
                ("SharpCurveRadius", 30f), ("MediumCurveRadius", 80f), ("WideCurveRadius", 200f));
        }

        /// <summary>A SingletonScriptableObject's asset, at the Resources path it loads from.</summary>
        private static void Singleton(string typeName, params (string, object)[] fields) =>
            Engine.RegisterResource(Path.Combine(Paths.SingletonScriptableObjectFolderName, "Singleton_" + typeName), () => Asset(typeName, fields));

        /// <summary>A performance shop's grid: its cells (Career.PerformanceShop.GridCells); its default layout (Career.ShopBuildings: France's, Japan's).</summary>
        private static ScriptableObject PerformanceShopGrid(ScriptableObject layout) => Asset("Drasario.GCU3.PerformanceShopGridSettings", ("_cellProfiles", Career.PerformanceShop.GridCells()),
            ("_performanceShopSettings", F(("_gridSizeX", Career.PerformanceShop.GridSize), ("_gridSizeZ", Career.PerformanceShop.GridSize),
                ("_defaultLayoutSettings", layout))));
    }
}
