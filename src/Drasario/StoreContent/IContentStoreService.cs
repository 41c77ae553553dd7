using System;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.StoreCommon;

namespace Drasario.StoreContent
{
    /// <summary>
    /// Abstract class of the platform-specific content stores: which DLCs the user owns and which
    /// consumables can be used.
    /// </summary>
    public abstract class IContentStoreService : IStoreService, IProjectProxy, IDisposable
    {
        /// <summary>
        /// The DLCs and consumables of the game; set by the initializer before Initialize.
        /// </summary>
        public ContentStoreParameters Parameters { get; internal set; }

        public abstract Task Initialize();

        /// <summary>
        /// True when the user owns the DLC or consumable of this store GUID. Throws
        /// DLCNotFoundException when the GUID is not in the parameters.
        /// </summary>
        public abstract Task<bool> HasDLC(DrasarioGUID storeGuid);

        /// <summary>
        /// True when this store can consume items.
        /// </summary>
        public abstract bool CanUseConsumable();

        /// <summary>
        /// Consumes the user's items of this consumable and returns how many were consumed. A store
        /// that cannot consume items refuses.
        /// </summary>
        public virtual Task<int> UseConsumable(DrasarioGUID consumableGuid)
        {
            throw new NotSupportedException(GetType().Name + " can't use consumables.");
        }

        public virtual void Dispose()
        {
            Parameters = null;
        }
    }
}
