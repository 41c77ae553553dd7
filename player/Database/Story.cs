// The story catalog's data in Database.db: no book yet.
namespace Drasario.Player
{
    public static class StoryData
    {
        public static Fields Data() => DatabaseFile.CatalogData(new object[0]);
    }
}
