/*
 * Shows the part name of the first vehicle part reward, found directly or depth-first inside list
 * rewards. It hides itself and returns false when none is present.
 */
using TMPro;
using UnityEngine;
using Drasario.GCU3.Vehicle;

namespace Drasario.GCU3.UI
{
    public sealed class RewardPanelVehiclePart : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _text;

        public bool Initialize(in Catalogs.IReward reward)
        {
            if (reward is Catalogs.VehiclePartReward vehiclePartReward)
            {
                gameObject.SetActive(true);
                // The text comes from the part id through the part name helper.
                _text.text =
                    GCU3VehiclePartNameHelper.ComputeVehiclePartNameFromId(vehiclePartReward.VehiclePartId);
                return true;
            }

            if (reward is Catalogs.ListReward listReward)
            {
                foreach (var subreward in listReward.Rewards)
                {
                    // Stops at the first match; other part rewards in the list are not shown.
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
