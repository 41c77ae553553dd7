/*
 * Builds the project's folder locations from Project.ProjectRuntimeFolder, with separators
 * normalized. Each location comes as a Folder, relative to the project, and a Path, rooted at
 * Application.dataPath. Every getter recomputes on each call, so the results follow whatever the
 * project data currently holds. GetResourceUrlPrefix picks a URL scheme prefix for the running
 * platform.
 */
using UnityEngine;
using System.IO;

namespace Drasario.Common
{
    public static class Paths
    {
        #region Private members
        private static readonly string SINGLETON_SCRIPTABLE_OBJECT_FOLDER_NAME = "Singletons";
        private static readonly string RESOURCE_FOLDER_NAME = "Resources";
        private static readonly string GAME_DATA_FOLDER_NAME = "GameData";
        private static readonly string CATALOGS_FOLDER_NAME = "Catalogs";
        private static readonly string VERSIONED_FILES_FOLDER_NAME = "VersionedFiles";
        private static readonly string TEXTURE_SETTINGS_FILE_NAME = "TextureSettings.cfg";
        private static readonly string UI_FOLDER_NAME = "GUI";
        /// <summary>
        /// Path.Combine inserts the platform separator, giving "GUI/Fonts" where that separator is
        /// '/'.
        /// </summary>
        private static readonly string FONTS_FOLDER_NAME = Path.Combine(UI_FOLDER_NAME, "Fonts");
        private static readonly string SETTINGS_FOLDER_NAME = "Settings";
        #endregion

        #region Public Paths & Prefixes
        /// <summary>
        /// With the default runtime folder "NewProject/Runtime", Windows yields
        /// "NewProject\Runtime".
        /// </summary>
        public static string ProjectFolder { get { return NormalizePath(Project.ProjectRuntimeFolder); } }
        /// <summary>
        /// For dataPath "/proj/Assets" this gives "/proj/Assets/NewProject/Runtime", and
        /// GameDataPath appends "GameData". A rooted ProjectFolder would make Path.Combine discard
        /// dataPath.
        /// </summary>
        public static string ProjectPath { get { return Path.Combine(Application.dataPath, ProjectFolder); } }

        public static string GameDataFolder { get { return Path.Combine(ProjectFolder, GAME_DATA_FOLDER_NAME); } }
        public static string GameDataPath { get { return Path.Combine(ProjectPath, GAME_DATA_FOLDER_NAME); } }

        public static string ResourcesFolder { get { return Path.Combine(GameDataFolder, RESOURCE_FOLDER_NAME); } }
        public static string ResourcesPath { get { return Path.Combine(GameDataPath, RESOURCE_FOLDER_NAME); } }

        /// <summary>
        /// Nothing here gives this a value, so it reads null until code in the same assembly sets
        /// it.
        /// </summary>
        public static string SingletonResourceObjectFolder { get; internal set; }

        public static string SingletonScriptableObjectFolderName { get { return SINGLETON_SCRIPTABLE_OBJECT_FOLDER_NAME; } }
        public static string SingletonScriptableObjectFolder { get { return Path.Combine(ResourcesFolder, SINGLETON_SCRIPTABLE_OBJECT_FOLDER_NAME); } }
        /// <summary>
        /// This is the only Path getter that normalizes its combined result, so its separators are
        /// uniform on every platform.
        /// </summary>
        public static string SingletonScriptableObjectPath { get { return NormalizePath(Path.Combine(ResourcesPath, SINGLETON_SCRIPTABLE_OBJECT_FOLDER_NAME)); } }

        public static string CatalogsFolder { get { return Path.Combine(GameDataFolder, CATALOGS_FOLDER_NAME); } }
        public static string CatalogsPath { get { return Path.Combine(GameDataPath, CATALOGS_FOLDER_NAME); } }

        public static string VersionedFilesFolderName { get { return VERSIONED_FILES_FOLDER_NAME; } }
        public static string VersionedFilesFolder { get { return Path.Combine(GameDataFolder, VERSIONED_FILES_FOLDER_NAME); } }
        public static string VersionedFilesPath { get { return Path.Combine(GameDataPath, VERSIONED_FILES_FOLDER_NAME); } }

        public static string FontsFolder { get { return Path.Combine(ProjectFolder, FONTS_FOLDER_NAME); } }
        public static string FontsPath { get { return Path.Combine(ProjectPath, FONTS_FOLDER_NAME); } }

        public static string SettingsPath { get { return Path.Combine(ProjectPath,SETTINGS_FOLDER_NAME); } }
        public static string TextureSettingsPath { get { return Path.Combine(SettingsPath,TEXTURE_SETTINGS_FILE_NAME); } }
        #endregion


        /// <summary>
        /// Maps both '\' and '/' to the platform separator, so "a\b/c" becomes "a/b/c" where the
        /// separator is '/'. A null path throws at the first Replace.
        /// </summary>
        public static string NormalizePath(string path)
		{
			path = path.Replace('\\', System.IO.Path.DirectorySeparatorChar);
			path = path.Replace('/', System.IO.Path.DirectorySeparatorChar);

			return path;
        }

        public static string GetResourceUrlPrefix()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                case RuntimePlatform.IPhonePlayer:
                case RuntimePlatform.tvOS:
                    return "file://";
                case RuntimePlatform.Switch:
                    return "file:///";
                case RuntimePlatform.Android:
                case RuntimePlatform.PS4:
                case RuntimePlatform.XboxOne:
                    return string.Empty;
                default:
                    return string.Empty;
            }
        }
    }
}
