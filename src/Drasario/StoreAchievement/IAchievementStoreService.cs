using System;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.StoreCommon;

namespace Drasario.StoreAchievement
{
    /// <summary>
    /// Abstract class of the platform-specific achievement services.
    /// </summary>
    public abstract class IAchievementStoreService : IStoreService, IProjectProxy, IDisposable
    {
        /// <summary>
        /// Lets the initializer find which parameters type this service expects; the generic
        /// subclass supplies it.
        /// </summary>
        internal abstract Type ParametersType { get; }

        public abstract Task Initialize(IDefaultStoreAchievementsParameter parameters);

        /// <summary>
        /// Unlocks the achievement of this GUID on the store; returns whether the store took it.
        /// </summary>
        public abstract Task<bool> UnlockAchievement(DrasarioGUID achievementId);

        public abstract void Dispose();
    }

    /// <summary>
    /// Derive from this rather than the non-generic base so ParametersType always matches the
    /// parameters type the implementation is written for.
    /// </summary>
    public abstract class IAchievementStoreService<t_parameters> : IAchievementStoreService
    {
        internal override Type ParametersType => typeof(t_parameters);
    }
}
