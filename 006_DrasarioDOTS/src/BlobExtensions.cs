using Unity.Entities;

namespace Drasario.DOTS
{
	/// <summary>
	/// Builds its blob without external info and supplies the BlobifiableInfo itself.
	/// </summary>
	public interface IBlobifiableWithInfo<t_BlobAssetType> : IBlobifiable where t_BlobAssetType : unmanaged
	{
		void BuildBlob(ref BlobBuilder blobBuilder);
		BlobifiableInfo GetBlobifiableInfo();
	}
	
	/// <summary>
	/// Builds its blob from BlobifiableInfo passed in by the caller.
	/// </summary>
	public interface IBlobifiable<t_BlobAssetType> : IBlobifiable where t_BlobAssetType : unmanaged
	{
		void BuildBlob(ref BlobBuilder blobBuilder, in BlobifiableInfo blobifiableInfo);
    }
}
