/*
 * Shows the amount of the first engineer reward, found directly or depth-first inside list
 * rewards. It hides itself and returns false when there is none.
 */
using TMPro;
using UnityEngine;
using Drasario.Common;

namespace Drasario.GCU3.UI
{
    public sealed class RewardPanelEngineer : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _text;

        public bool Initialize(in Catalogs.IReward reward)
        {
            if (reward is Catalogs.EngineerReward engineerReward)
            {
                gameObject.SetActive(true);
                // Plain ToString with no grouping or currency style.
                _text.text = engineerReward.Amount.ToString();
                return true;
            }

            if (reward is Catalogs.ListReward listReward)
            {
                foreach (var subreward in listReward.Rewards)
                {
                    // The first match in list order wins; later engineer rewards in the same list
                    // are ignored.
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
