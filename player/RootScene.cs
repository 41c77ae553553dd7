// The root scene, built in code as the scene file would hold it: the RootManager, the managers that
// the boot steps reach, and the boot sequence with its serialized settings in their plainest form.
// A script that the build does not hold yet is reported missing, as the engine does, and skipped.
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Drasario.Player
{
    public static class RootScene
    {
        private static Assembly _game;

        /// <summary>The catalogs the database manager holds: those the boot and the title screen read.</summary>
        private static readonly string[] Catalogs =
        {
            "Drasario.Core.Localization.LocalizationCatalog",
            "Drasario.Game.OnBoarding.OnBoardingCatalog",
        };

        /// <summary>The managers the boot steps reach, each on its own object of the root scene.</summary>
        private static readonly string[] Managers =
        {
            "Drasario.Core.FileSystem.FileSynchronizer",
            "Drasario.Core.FileSystem.DatabaseManager",
            "Drasario.Core.DOTS.BlobAssetManager",
            "Drasario.DOTS.CommonDOTSManager",
            "Drasario.Physics.PhysicsManager",
            "Drasario.GCU3.Game.GCU3GameManager",
            "Drasario.GCU3.Game.GCU3GameModeManager",
            "Drasario.GCU3.Game.PriorityManagement.PriorityManager",
            "Drasario.GCU3.Game.GCU3LoadingScreenManager",
            "Drasario.GCU3.Audio.GCU3MusicManager",
            "Drasario.GCU3.Input.GCU3InputManager",
            "Drasario.Core.Audio.FMOD.UISoundManagerFMOD",
        };

        public static void Build(Assembly game, Action<Component> onBootSequence)
        {
            _game = game;
            var root = new GameObject("RootManager");
            Add(root, "Drasario.Common.RootManager");

            foreach (string manager in Managers)
            {
                Component component = Add(new GameObject(manager.Substring(manager.LastIndexOf('.') + 1)), manager);
                if (manager == "Drasario.Core.FileSystem.DatabaseManager" && Get(Get(component, "_database"), "_catalogs") is IList catalogs)
                {
                    foreach (string catalog in Catalogs)
                    {
                        ScriptableObject asset = Asset(catalog);
                        if (asset != null) catalogs.Add(asset);
                    }
                }
            }

            var bootObject = new GameObject("BootSequence");
            Component boot = Add(bootObject, "Drasario.GCU3.Game.Boot.GCU3BootSequence");
            if (boot == null)
            {
                return;
            }

            Set(boot, "_splashesStepParameters", Asset("Drasario.Game.Boot.SplashesStepParameters"));
            Set(boot, "_loginSettingsSerializedDatabase", Asset("Drasario.StoreCommon.LoginSettingsSerializedDatabase",
                ("_loginSettings", "Drasario.StoreCommon.Steam.SteamSerializedLoginSettings")));
            Set(boot, "_leaderboardsSettingsDatabase", Asset("Drasario.Store.Leaderboard.LeaderboardSettingsSerializedDatabase",
                ("_leaderboardSettings", "Drasario.Store.Leaderboard.Steam.SteamSerializedLeaderboardSettings")));
            Set(boot, "_contentStoreParameters", Asset("Drasario.StoreContent.ContentStoreParameters"));
            Set(boot, "_storeAchievementsParameters", Asset("Drasario.StoreAchievement.DefaultStoreAchievementsParameters",
                ("_parameters", "Drasario.StoreAchievement.Steam.DefaultSteamStoreAchievementsParameter")));
            onBootSequence(boot);
        }

        private static Type Find(string typeName) => _game.GetType(typeName);

        private static Component Add(GameObject gameObject, string typeName)
        {
            Type type = Find(typeName);
            if (type == null)
            {
                Debug.LogWarning($"The referenced script ({typeName}) on this Behaviour '{gameObject.name}' is missing!");
                return null;
            }
            return gameObject.AddComponent(type);
        }

        /// <summary>An asset of the type; each list field named holds one new entry of the entry type.</summary>
        private static ScriptableObject Asset(string typeName, params (string field, string entryType)[] entries)
        {
            Type type = Find(typeName);
            if (type == null)
            {
                Debug.LogWarning($"The asset type {typeName} is missing from the build.");
                return null;
            }
            ScriptableObject asset = ScriptableObject.CreateInstance(type);
            foreach ((string field, string entryType) in entries)
            {
                Type entry = Find(entryType);
                if (entry != null && Get(asset, field) is IList list)
                {
                    list.Add(Activator.CreateInstance(entry, true));
                }
            }
            (asset as ISerializationCallbackReceiver)?.OnAfterDeserialize();
            return asset;
        }

        private static FieldInfo Field(object target, string name)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (field != null) return field;
            }
            return null;
        }

        private static object Get(object target, string name) => target == null ? null : Field(target, name)?.GetValue(target);

        private static void Set(object target, string name, object value)
        {
            if (value != null) Field(target, name)?.SetValue(target, value);
        }
    }
}
