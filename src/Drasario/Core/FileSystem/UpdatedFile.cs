/*
 * Plain record of one file entry: name, id, category, deletion flag and version.
 */
namespace Drasario.Core.FileSystem
{
	public class UpdatedFile
	{
		public string Name;
		public int UniqueId;
		public string Category;
		public bool Deleted;
		public int Version;
	}
}
