/*
 * Same register and unregister pair, but each call also receives a registrar alongside the
 * database.
 */
namespace Drasario.DOTS
{
	public interface IBlobAssetDatabaseRegistrarElement
	{
		void RegisterToDatabase(IBlobAssetDatabaseRegistrar registrar, BlobAssetDatabase blobAssetDatabase);
		void UnregisterFromDatabase(IBlobAssetDatabaseRegistrar registrar, BlobAssetDatabase blobAssetDatabase);
	}
}
