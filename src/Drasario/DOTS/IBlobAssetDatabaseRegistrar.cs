/*
 * Contract for adding to and removing from a BlobAssetDatabase.
 */
namespace Drasario.DOTS
{
	public interface IBlobAssetDatabaseRegistrar
	{
		void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase);
		void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase);
	}
}
