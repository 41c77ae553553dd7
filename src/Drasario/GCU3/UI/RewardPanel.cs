/*
 * Passes one reward to six sub-panels for currency, resources, engineer, vehicle model, part and
 * paint, each receiving the same IReward.
 */
using Drasario.GCU3.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class RewardPanel : MonoBehaviour
    {
        [SerializeField] private RewardPanelCurrency _rewardPanelCurrency;
        [SerializeField] private RewardPanelResources _rewardPanelResources;
        [SerializeField] private RewardPanelEngineer _rewardPanelEngineer;
        [SerializeField] private RewardPanelVehicleModel _rewardPanelVehicleModel;
        [SerializeField] private RewardPanelVehiclePart _rewardPanelVehiclePart;
        [SerializeField] private RewardPanelVehiclePaint _rewardPanelVehiclePaint;

        public void Initialize(in IReward reward)
        {
            _rewardPanelCurrency.Initialize(in reward);
            
            const float ratioAsLetter = 1f;
            // The resources panel takes the reward in both of its reward arguments, plus the fixed
            // ratio of 1 declared above.
            _rewardPanelResources.Initialize(in reward, in reward, ratioAsLetter);
            
            _rewardPanelEngineer.Initialize(in reward);
            
            _rewardPanelVehicleModel.Initialize(in reward);
            _rewardPanelVehiclePart.Initialize(in reward);
            _rewardPanelVehiclePaint.Initialize(in reward);
        }
    }
}
