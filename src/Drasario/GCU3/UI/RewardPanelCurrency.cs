/*
 * Shows the amount of the first non-resource currency reward in a reward, searching list rewards
 * depth-first. Resource currencies are left out here. The panel activates itself when it finds one
 * and hides otherwise. The return value tells the caller whether anything was shown.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game;
using TMPro;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class RewardPanelCurrency : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _text;

        public bool Initialize(in Catalogs.IReward reward)
        {
            if (reward is Catalogs.CurrencyReward currencyReward)
            {
                // Resource-type currencies are rejected, so a list search moves on to the next
                // subreward.
                if (DatabaseManager.Instance.GetScriptableObject<
                        CurrencyTypeDataSettings>()
                    .IsCurrencyResource(currencyReward.Currency.CurrencyTypeId))
                {
                    gameObject.SetActive(false);
                    return false;
                }

                gameObject.SetActive(true);
                _text.text = Format(in currencyReward);
                return true;
            }

            if (reward is Catalogs.ListReward listReward)
            {
                foreach (var subreward in listReward.Rewards)
                {
                    // A failed nested call hides this object, but a later match reactivates it, so
                    // only the final outcome counts.
                    if (Initialize(subreward))
                    {
                        return true;
                    }
                }
            }

            gameObject.SetActive(false);
            return false;
        }

        private static string Format(in Catalogs.CurrencyReward currencyReward)
        {
            // The Currency object does the formatting, using the front-end reward style.
            return currencyReward.Currency.Format(Drasario.Game.CurrencyFormatStyle.FrontEndReward);
        }
    }
}
