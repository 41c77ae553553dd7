/*
 * Presents a player profile object through ten owner-profile interfaces, so save and game code can
 * reach the profile's sections by interface. The data it holds is a performance shop profile and a
 * root player profile, each created once along with the object. The two properties that read them
 * hand out those same instances by reference, so callers work on the profile's own state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Drasario.Core;
using Drasario.Core.Game.Player;
using GTSProfile;

namespace Drasario.GCU3.Save
{
    /// <summary>
    /// Implements the base, jobs, performance shop, root player, contexts, wallet, inventory,
    /// rewards and vehicles owner-profile interfaces on one class, so one object can be passed
    /// wherever any of those roles is needed.
    /// </summary>
    public sealed class GCU3PlayerProfile : IBasePlayerProfile, IGTSJobsOwnerProfile, IPerformanceShopOwnerProfile, IJobsOwnerProfile,
                                            IRootPlayerOwnerProfile, IContextsOwnerProfile, IWalletOwnerProfile, IInventoryOwnerProfile,
                                            IRewardsOwnerProfile, IVehiclesOwnerProfile
    {
        public string Language
        {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }
        public bool DebugLog => throw new NotImplementedException();

        public IPreferencesProfile PreferencesProfile => throw new NotImplementedException();


        #region Performance Shop data profile

        /// <summary>
        /// Returns the instance created in the field initialiser, never null and never replaced
        /// here, so edits made through this reference change this profile.
        /// </summary>
        public GTSPerformanceShopProfile PerformanceShopProfile => _performanceShopProfile;

        public bool IsDefaultPerformanceShopProfile
        {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public void CleanDirtyPerformanceShop()
        {
            throw new NotImplementedException();
        }

        #endregion


        #region Contextes data profile

        public List<GTSPurchasedContextProfile> PurchasedContexts => throw new NotImplementedException();

        #endregion


        #region Wallet Profile

        public GTSWalletProfile WalletProfile => throw new NotImplementedException();

        #endregion


        #region Inventory data profile

        public GTSInventoryProfile InventoryProfile => throw new NotImplementedException();

        #endregion


        #region Job data profile

        public void CleanDirtyJobs()
        {
            throw new NotImplementedException();
        }

        public bool HasJobsDirty()
        {
            throw new NotImplementedException();
        }

        #endregion
        

        #region Rewards data profile

        public List<ISerializable> Rewards => throw new NotImplementedException();

        #endregion

        
        #region Vehicle data profile

        public DirtyList<GTSVehicleProfile> Vehicles => throw new NotImplementedException();

        public bool IsDefaultVehicleProfile
        {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public void CleanDirtyVehicles()
        {
            throw new NotImplementedException();
        }

        public bool HasVehiclesDirty()
        {
            throw new NotImplementedException();
        }

        public void VehiclePostUpload()
        {
            throw new NotImplementedException();
        }

        #endregion


        #region Signing

        public bool IsSigned()
        {
            throw new NotImplementedException();
        }

        #endregion


        #region IRootPlayerOwnerProfile implementation
        /// <summary>
        /// Exposes the player profile field through the IPlayerProfile interface, so callers see
        /// the interface and not the concrete type.
        /// </summary>
        public IPlayerProfile RootPlayerProfile => _playerProfile;
        #endregion

        #region IBasePlayerProfile implementation
        public void Clear()
        {
            throw new NotImplementedException();        
        }
        #endregion

        
        /// <summary>
        /// Created at construction so PerformanceShopProfile has a value from the start.
        /// </summary>
        private GTSPerformanceShopProfile _performanceShopProfile = new GTSPerformanceShopProfile();
        /// <summary>
        /// Created at construction and returned by RootPlayerProfile.
        /// </summary>
        private GTSPlayerProfile          _playerProfile          = new GTSPlayerProfile();
    }
}
