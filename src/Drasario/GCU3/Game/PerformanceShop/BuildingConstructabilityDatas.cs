using Drasario.Common;

namespace Drasario.GCU3.Game.PerformanceShop
{
	using Catalogs;
	using Save;

	/// <summary>
	/// Data container for buildings constructability.
	/// Handle all refresh logic to determine the constructability from profiles data and keep a cache of the profiles used to generate the current constructability state.
	/// </summary>
	public class BuildingConstructabilityDatas : IDeletable
	{
		#region public

		public BuildingBlueprint Blueprint
		{
			get	{ return _blueprint; }
			private set	{ _blueprint = value; }
		}
		public BuildingConstructability Constructability
		{
			get { return _constructability; }
			private set { _constructability = value; }
		}

		#region deployables 
		/// <summary>
		/// Number of already placed and deployable buildings using the current blueprint.
		/// /!\ This is not the number of buildings remaining to be built /!\
		/// Value is refreshed in <see cref="Refresh"/>.
		/// </summary>
		public int DeployablesCount
		{
			get { return _deployablesCount; }
			private set { _deployablesCount = value; }
		}
		/// <summary>
		/// Next building to be deployed from this blueprint.
		/// Value is refreshed in <see cref="Refresh"/>.
		/// </summary>
		public GCU3BuildingSaveData NextDeployable
		{
			get { return _nextDeployable; }
			private set { _nextDeployable = value; }
		}
		public BuildingBlueprintRank NextDeployableRank
		{
			get { return _nextDeployableRank; }
			private set { _nextDeployableRank = value; }
		}
		#endregion deployables 

		#region purchase
		/// <summary>
		/// The state of the purchase for this blueprint. (Everything needed to buy any next building in an purchasable state)
		/// Value is refreshed in <see cref="Refresh"/>.
		/// </summary>
		public Purchase.GTSPurchaseContext PurchaseContext
		{
			get { return _purchaseContext; }
			private set { _purchaseContext = value; }
		}

		public uint PurchaseNeededLevel
		{
			get { return _purchaseNeededLevel; }
			private set { _purchaseNeededLevel = value; }
		}
		public float PurchaseBuildDelay
		{
			get { return _purchaseBuildDelay; }
			private set { _purchaseBuildDelay = value; }
		}

		public Purchase.ConsumablesDictionary PurchasePrices
		{
			get { return _purchasedPrices; }
			private set { _purchasedPrices = value; }
		}

		#endregion purchase

		#region construction limit
		/// <summary>
		/// Whether this building has a construction limit on the player's garage.
		/// Value is refreshed in <see cref="Refresh"/>.
		/// </summary>
		public bool HasConstructionLimit
		{
			get { return _hasConstructionLimit; }
			private set { _hasConstructionLimit = value; }
		}
		/// <summary>
		/// Number of buildings of this type found in the garage.
		/// Value is refreshed in <see cref="Refresh"/>.
		/// </summary>
		public int CurrentlyConstructed
		{
			get { return _currentlyConstructed; }
			private set { _currentlyConstructed = value; }
		}
		/// <summary>
		/// Max number of buildings of this type allowed in the garage..
		/// Value is refreshed in <see cref="Refresh"/>.
		/// </summary>
		public int MaxConstructible
		{
			get { return _maxConstructible; }
			private set { _maxConstructible = value; }
		}
		#endregion construction limit

		/// <summary>
		/// Computes all state immediately, so a new instance is usable without a separate Refresh
		/// call.
		/// </summary>
		public BuildingConstructabilityDatas(BuildingBlueprint blueprint, GCU3PerformanceShopSaveData shopOwnerProfile)
		{
			Blueprint = blueprint;
			Refresh(shopOwnerProfile);
		}

		/// <summary>
		/// Must be called again whenever the shop profile changes; every refreshed property keeps
		/// its old value until then.
		/// </summary>
		public void Refresh(GCU3PerformanceShopSaveData shopOwnerProfile)
		{
			// Count deployables and find the next deployable save data.
			_deployablesCount = PerformanceShopHelper.CountDeployableBuildings(shopOwnerProfile, Blueprint, out _nextDeployable);
			// Construction limit.
			HasConstructionLimit = PerformanceShopHelper.ComputeBuildingConstructionLimit(shopOwnerProfile, Blueprint, out _currentlyConstructed, out _maxConstructible);
			// Prepare buy context
			if (NextDeployable != null)
			{
				Constructability = BuildingConstructability.Deployable;
				NextDeployableRank = Blueprint.GetBlueprintRank(NextDeployable.Rank);
				PurchaseContext = Purchase.PurchaseContextFactory.GenerateContextBuilding(NextDeployableRank, _currentlyConstructed, NextDeployable, shopOwnerProfile);
			}
			else
			{
				// With no deployable left, the state is the one a new instance starts with.
				Constructability = BuildingConstructability.Default;
				NextDeployableRank = null;
				int purchasedBuildingsCount = PerformanceShopHelper.CountPurchasedBuildings(shopOwnerProfile, Blueprint);
				// With nothing to deploy, a new purchase is priced from rank 0 using the count of
				// already purchased buildings.
				PurchaseContext = Purchase.PurchaseContextFactory.GenerateContextBuilding(Blueprint.GetBlueprintRank(0), purchasedBuildingsCount, null, shopOwnerProfile);
			}
		}

		#region IDeletable implementation
		/// <summary>
		/// Drops references only; counts, limits and Constructability keep their last values.
		/// </summary>
		public void Delete()
		{
			Blueprint = null;
			NextDeployable = null;
			NextDeployableRank = null;
			PurchaseContext = null;
		}
		#endregion IDeletable implementation
		#endregion public

		#region private
		private BuildingBlueprint		_blueprint;

		private BuildingConstructability	_constructability;

		private int							_deployablesCount;
		private GCU3BuildingSaveData		_nextDeployable;
		private BuildingBlueprintRank		_nextDeployableRank;

		private Purchase.GTSPurchaseContext _purchaseContext;
		private uint						_purchaseNeededLevel;
		private float						_purchaseBuildDelay;
		private Purchase.ConsumablesDictionary _purchasedPrices;

		private bool						_hasConstructionLimit;
		private int							_currentlyConstructed;
		private int							_maxConstructible;
		#endregion private
	}
}
