/*
 * Serializable settings for racing line registration. BuildBlob copies the four serialized values
 * into a RacingLineRegistrationParametersBlob. RegisterToDatabase and UnregisterFromDatabase pass
 * this object to BlobifiableHelpers so the blob can be added to or removed from a
 * BlobAssetDatabase. GetBlobifiableInfo identifies the blob by _uniqueId.
 */
using Drasario.DOTS;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.RacingLine.DOTS
{
	public class RegistrationSettings : IRacingLineSettings, IBlobifiableWithInfo<RacingLineRegistrationParametersBlob>
	{
		[SerializeField]
		[DtdSerializeField]
		private int _uniqueId = 1;

		[SerializeField]
		[Tooltip("Add bottom (in the racing line gate down direction) offset to customize registration independently from the racing line structures.")]
		[DtdSerializeField]
		private float _bottomOffset;

		[SerializeField]
		[Tooltip("s")]
		[DtdSerializeField]
		private float _lateralBoundsFactor;

		[SerializeField]
		[Tooltip("")]
		[DtdSerializeField]
		private bool _shouldRegisterAboveRacingLine = true;

		[SerializeField]
		[Tooltip("")]
		[DtdSerializeField]
		private float _maxRegistrationHeight;

		public bool ShouldRegisterAboveRacingLine => _shouldRegisterAboveRacingLine;
		public float BottomOffset => _bottomOffset;
		public float LateralBoundsFactor => _lateralBoundsFactor;
		public float MaxRegistrationHeight => _maxRegistrationHeight;

		public void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase)
		{
			BlobifiableHelpers.TryAdd(this, blobAssetDatabase);
		}

		public void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase)
		{
			BlobifiableHelpers.TryRemove(this, blobAssetDatabase);
		}

		public void BuildBlob(ref Unity.Entities.BlobBuilder blobBuilder)
		{
			// ConstructRoot must come first so that the fields below are written into the blob
			// root. A new setting needs both a blob field and a copy line here, or it never
			// reaches the blob.
			ref RacingLineRegistrationParametersBlob parametersBlob = ref blobBuilder.ConstructRoot<RacingLineRegistrationParametersBlob>();
			parametersBlob.ShouldRegisterAboveRacingLine = _shouldRegisterAboveRacingLine;
			parametersBlob.BottomOffset = _bottomOffset;
			parametersBlob.LateralBoundsFactor = _lateralBoundsFactor;
			parametersBlob.MaxRegistrationHeight = _maxRegistrationHeight;
		}

		public BlobifiableInfo GetBlobifiableInfo()
		{
			// The sub id is fixed at 0, so the identity changes only when _uniqueId changes.
			return BlobifiableInfo.CreateBlobifiableInfo<RacingLineRegistrationParametersBlob>(_uniqueId, subId: 0);
		}
	}
}
