using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.UI.PerformanceShop;
using Drasario.Game.OnBoarding;
using Drasario.Game.Save;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.OnBoarding
{
	/// <summary>
	/// Context trigger activated when a part is effectively equipped.
	/// </summary>
	[MenuPath("Performance Shop/Part Equipped")]
	public class PerformancePartEquippedContextTrigger : IContextTrigger
	{
		//-------------------------------------------------PUBLIC ATTRIBUTES--------------------------------------------------

		#region Public Attributes

		/// <summary>
		/// Since a <see cref="PerformancePartEquippedContextTrigger"/> instance can only be trigerred one in a cycle,
		/// it is an instantaneous context trigger.
		/// </summary>
		public override bool IsInstantaneousOnly => true;

		#endregion

		//-------------------------------------------------PUBLIC METHODS--------------------------------------------------

		#region Public Methods

		/// <summary>
		/// Construct the equivalent runtime instance of this <see cref="PerformancePartEquippedContextTrigger"/>.
		/// </summary>
		/// <returns>Return constructed <see cref="IRuntimeContextTrigger"/> instance.</returns>
		public override IRuntimeContextTrigger ConstructRuntime()
		{
			return new PerformancePartEquippedRuntimeContextTrigger(this);
		}

		/// <summary>
		/// Evaluate the trigger condition.
		/// </summary>
		/// <returns>Return true if trigger condition has been met, false otherwise.</returns>
		public override bool EvaluateTriggerCondition()
		{
			// Both checks must hold: the workshop menu must be the last menu context, and some
			// owned vehicle must carry a part of the configured type at the configured level. The
			// cheap context check runs first, so save data is read only while the workshop is
			// open.
			return IsLastContextCorrect() && IsPartEquippedInSaveData();
		}

		/// <summary>
		/// Check if related <see cref="PerformanceShopWorkshopMenuContext"/> is the last context in parent
		/// <see cref="MenuContextManager"/>.
		/// </summary>
		/// <returns>Return True if related <see cref="PerformanceShopWorkshopMenuContext"/> is the last context in parent
		/// <see cref="MenuContextManager"/>. False otherwise.</returns>
		public bool IsLastContextCorrect()
		{
			if (!MenuContextManager.HasInstance)
			{
				// Without a menu context manager in the scene there is no workshop context, so the
				// trigger cannot apply.
				return false;
			}

			// Only the last context counts; a workshop context buried under another menu does not
			// satisfy the trigger.
			return MenuContextManager.Instance.GetLastContext() is PerformanceShopWorkshopMenuContext;
		}

		#endregion

		//--------------------------------------------PRIVATE OR PROTECTED METHODS------------------------------------------------

		#region Private or Protected Methods

		/// <summary>
		/// Check if a part has effectively an equipped equipped in player save data.
		/// </summary>
		/// <returns>Return True if a part has effectively an equipped equipped in player save data.</returns>
		private bool IsPartEquippedInSaveData()
		{
			GCU3PlayerSaveData playerSaveData = SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData;

			// With no player save loaded yet, nothing can be equipped, so the trigger stays off.
			if (playerSaveData == null)
			{
				return false;
			}

			VehicleCatalog vehicleCatalog = DatabaseManager.Instance.GetCatalog<VehicleCatalog>();
			// Every owned vehicle is scanned, not only the one shown in the workshop, so a
			// matching part on any vehicle satisfies the trigger.
			foreach (VehicleSaveData vehicleSaveData in playerSaveData.Vehicles)
			{
				foreach (VehiclePartSaveData vehiclePartSaveData in vehicleSaveData.PartsData)
				{
					// A part counts only when its slot type matches, its vehicle model resolves in
					// the catalog, and its current part resolves in that model at exactly the
					// configured level. A failed lookup skips that part.
					if (vehiclePartSaveData.TypeUniqueID == _vehiclePartType &&
						vehicleCatalog.Data.TryGetVehicleModel(vehicleSaveData.ModelDescUniqueID, out VehicleModel vehicleModel) &&
						vehicleModel.VehicleDescription.TryGetPart(vehiclePartSaveData.CurrentPartUniqueID, out VehiclePart vehiclePart) &&
						vehiclePart.Level == _partLevel
						)
					{
						// The first match is enough; the remaining vehicles are not checked.
						return true;
					}
				}
			}

			return false;
		}

		#endregion

		//---------------------------------------------PRIVATE OR PROTECTED ATTRIBUTES--------------------------------------------

		#region Private or Protected Attributes

		[DtdSerializeField, UniqueIdLinker(typeof(VehiclePartTypeDescription))]
		private UniqueId _vehiclePartType = UniqueId.Invalid;

		/// <summary>
		/// The level is compared by exact equality, so a higher level does not match. For example,
		/// a value of 2 matches only level 2 parts.
		/// </summary>
		[DtdSerializeField]
		private int _partLevel = default;

		#endregion
	}
}
