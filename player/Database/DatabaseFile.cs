// The shipped database, StreamingAssets/Configs/Database/Database.db, as the editor writes it: each catalog of the
// root scene's database manager (RootScene.Catalogs) loaded with the data its description files hold (built in
// code by the catalog areas of player/Database/), written by the game's own serializer (Database.Serialize). The
// file is only ever rewritten by `dotnet run --project player -- --write-database`.
using System.IO;
using Drasario.Core.FileSystem;
using Drasario.Core.Inputs;
using Drasario.DOTS;
using Unity.Entities;
using UnityEngine;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class DatabaseFile
    {
        public const string Path = "StreamingAssets/Configs/Database/Database.db";

        /// <summary>A description as its file holds it: its fields, and its list of extensions (none).</summary>
        public static object Description(string typeName, params (string, object)[] fields) =>
            Set(New(typeName, fields), ("_managedExtensions", New("Drasario.Core.FileSystem.DescriptionExtensionsList")));

        /// <summary>A catalog's data: its descriptions and, for a catalog with one, its configuration.</summary>
        public static Fields CatalogData(object[] descriptions, object configuration = null) =>
            configuration == null ? F(("_descriptions", descriptions)) : F(("_descriptions", descriptions), ("_configuration", configuration));

        /// <summary>The root scene's catalogs, each loaded with its data.</summary>
        public static ICatalog[] Catalogs()
        {
            var catalogs = new ICatalog[RootScene.Catalogs.Length];
            for (int i = 0; i < catalogs.Length; i++)
            {
                catalogs[i] = (ICatalog)Asset(RootScene.Catalogs[i].type);
                catalogs[i].SetDatabaseData(Set(catalogs[i].GetDatabaseData(), RootScene.Catalogs[i].data().Values));
            }
            return catalogs;
        }

        /// <summary>Writes the database file at the path, as the editor writes it to the package.</summary>
        public static void Write(string path = Path)
        {
            // The editor's DOTS world and manager (the fixed step the vehicles' dynamics read as their motion data are measured).
            Assets.Register();
            World world = DefaultWorldInitialization.Initialize("Editor World");
            new GameObject("CommonDOTSManager").AddComponent<CommonDOTSManager>();
            var database = new Database { ClientVersion = VersionInfo.ApplicationVersion().ToShortString() };
            database.Catalogs.AddRange(Catalogs());
            world.Dispose();
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Database.Serialize(database));
        }
    }
}
