/*
 * Base MonoBehaviour holding one reward value, which InitializeData sets. On destroy, a non-null
 * value is released: it is disposed if it is IDisposable and deleted if it is IDeletable, both
 * when it is both.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public abstract class IRewardUIComponent<T_RewardData> : MonoBehaviour
    {
        private T_RewardData _rewardData = default;
        public T_RewardData RewardData { get { return _rewardData; } }

        protected virtual void OnDestroy()
        {
            if (_rewardData == null)
            {
                return;
            }

            DisposeRewardData(_rewardData);
            _rewardData = default;
        }

        protected void DisposeRewardData(T_RewardData rewardData)
        {
            if (rewardData is System.IDisposable disposableData)
            {
                disposableData.Dispose();
            }

            if (rewardData is IDeletable deletable)
            {
                deletable.Delete();
            }
        }

        public virtual void InitializeData(T_RewardData rewardData)
        {
            _rewardData = rewardData;
        }
    }
}
