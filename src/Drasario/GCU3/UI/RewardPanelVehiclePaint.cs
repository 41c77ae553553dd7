/*
 * Shows the paint palette name of the first vehicle paint reward, found directly or depth-first
 * inside list rewards. It hides itself and returns false when none is present.
 */
using TMPro;
using UnityEngine;
using Drasario.GCU3.Vehicle;

namespace Drasario.GCU3.UI
{
    public sealed class RewardPanelVehiclePaint : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _text;

        public bool Initialize(in Catalogs.IReward reward)
        {
            if (reward is Catalogs.VehiclePaintReward currencyReward)
            {
                gameObject.SetActive(true);
                // The text comes from the palette id through the paint name helper.
                _text.text =
                    GCU3VehiclePaintNameHelper.ComputeVehiclePaintPaletteFromId(
                        currencyReward.VehiclePaintPaletteId);
                return true;
            }

            if (reward is Catalogs.ListReward listReward)
            {
                foreach (var subreward in listReward.Rewards)
                {
                    // Stops at the first match; a failed subreward call hides this object until a
                    // later match reactivates it.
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
