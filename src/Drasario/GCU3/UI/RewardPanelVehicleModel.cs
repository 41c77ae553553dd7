/*
 * Shows the vehicle name of the first vehicle model reward, found directly or depth-first inside
 * list rewards. It hides itself and returns false when none is present.
 */
using TMPro;
using UnityEngine;
using Drasario.GCU3.Vehicle;

namespace Drasario.GCU3.UI
{
    public sealed class RewardPanelVehicleModel : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _text;

        public bool Initialize(in Catalogs.IReward reward)
        {
            if (reward is Catalogs.VehicleModelReward vehicleModelReward)
            {
                gameObject.SetActive(true);
                // The displayed name is looked up from the model id in the reward's vehicle
                // configuration.
                _text.text =
                    GCU3VehicleNameHelper.ComputeVehicleNameFromModelId(vehicleModelReward.VehicleConfiguration
                        .ModelUniqueId);
                return true;
            }

            if (reward is Catalogs.ListReward listReward)
            {
                foreach (var subreward in listReward.Rewards)
                {
                    // Stops at the first match, so later vehicle model rewards in the list are not
                    // shown.
                    if (Initialize(subreward))
                    {
                        return true;
                    }
                }
            }

            gameObject.SetActive(false);
            return false;
        }
    }
}
