/*
 * Looks up every vehicle quality setting once, when the module is built, from the user quality
 * tags that the rendering accessor supplies, and exposes each one through a read-only property.
 * The values never change after construction. Delete drops them all.
 */
using Drasario.Common.Quality;
using Drasario.Racing.Quality;

namespace Drasario
{
	namespace Racing.Actor.VehicleActor
	{
		public class VehicleActorQualityModule : global::Drasario.Racing.Actor.VehicleActor.IVehicleActorQualityModule
		{
			private Racing.Actor.IRenderingAccessor _renderingAccessor;

			private VehiclePartsLODQuality _partsLODQuality;
			/// <inheritdoc/>
			public override VehiclePartsLODQuality PartsLODQuality { get => _partsLODQuality; }
			
			private VehiclePartsMergeQuality _partsMergeQuality;
			/// <inheritdoc/>
			public override VehiclePartsMergeQuality PartsMergeQuality { get => _partsMergeQuality; }
			
			private VehiclePartsAnimationQuality _partsAnimationQuality;
			/// <inheritdoc/>
			public override VehiclePartsAnimationQuality PartsAnimationQuality
			{
				get { return _partsAnimationQuality; }
			}

			private VehicleVFXQuality _vfxQuality;
			/// <inheritdoc/>
			public override VehicleVFXQuality VFXQuality => _vfxQuality;
			
			private VehicleSFXQuality _sfxQuality;
			/// <inheritdoc/>
			public override VehicleSFXQuality SFXQuality => _sfxQuality;
			
			private VehicleShadowsQuality _shadowsQuality;
			/// <inheritdoc/>
			public override VehicleShadowsQuality ShadowsQuality => _shadowsQuality;

			/// <summary>
			/// Each setting comes from QualityManager.GetQuality with the same tags object. The
			/// fields are assigned only here, so later changes to the user's tags are not seen
			/// until a new module is constructed.
			/// </summary>
			public VehicleActorQualityModule(Racing.Actor.IRenderingAccessor renderingAccessor)
			{
				_renderingAccessor = renderingAccessor;
				
				UserQualityTags userQualityTags = _renderingAccessor.GetUserQualityTags();
				_partsLODQuality = QualityManager.GetQuality<VehiclePartsLODQuality>(userQualityTags);
				_partsMergeQuality = QualityManager.GetQuality<VehiclePartsMergeQuality>(userQualityTags);
				_partsAnimationQuality = QualityManager.GetQuality<VehiclePartsAnimationQuality>(userQualityTags);
				_vfxQuality = QualityManager.GetQuality<VehicleVFXQuality>(userQualityTags);
				_sfxQuality = QualityManager.GetQuality<VehicleSFXQuality>(userQualityTags);
				_shadowsQuality = QualityManager.GetQuality<VehicleShadowsQuality>(userQualityTags);
			}

			/// <summary>
			/// After Delete every quality property returns null, so callers must stop reading them
			/// once the module is deleted.
			/// </summary>
			public override void Delete()
			{
				_renderingAccessor = null;
				_partsLODQuality = null;
				_partsMergeQuality = null;
				_partsAnimationQuality = null;
				_vfxQuality = null;
				_sfxQuality = null;
				_shadowsQuality = null;
			}

			public override void Deactivate()
			{

			}

			public override void Activate()
			{

			}
		}
	}
}
