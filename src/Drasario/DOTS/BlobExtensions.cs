using Unity.Entities;

namespace Drasario.DOTS
{
	/// <summary>
	/// Anything the BlobAssetDatabase can hold; it builds through IBlobifiable&lt;T&gt; or IBlobifiableWithInfo&lt;T&gt;.
	/// </summary>
	public interface IBlobifiable
	{
	}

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
