/*
 * Checks whether a set of currency costs fits inside a wallet and produces the wallet after
 * paying. Each method matches a cost entry to the wallet entry of the same CurrencyTypeId through
 * TryGetCurrencyOfType and compares Credits; cost entries with zero or negative Credits are
 * skipped, so they never block a purchase even when the wallet lacks that type. Overloads without
 * a wallet argument read the player wallet from the GCU3SaveStrategy singleton's
 * GCU3PlayerSaveModule. No method writes back to the wallet; TryBuyItem hands the result out as a
 * new list.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;

namespace Drasario.GCU3.Currency
{
    public static class GCU3CurrencyHelper
    {
        /// <summary>
        /// Example: costs [A: 0, B: 50] against a wallet [B: 60] pass, because A is skipped and 50
        /// is at most 60; against [B: 40] they fail. An empty cost list returns true.
        /// </summary>
        public static bool CanBuy(IReadOnlyList<Game.GCU3Currency> playerCurrencies, IReadOnlyList<Game.GCU3Currency> itemCurrencies)
        {
            foreach (Game.GCU3Currency itemCurrency in itemCurrencies)
            {
                if (itemCurrency.Credits <= 0)
                    continue;

                if(!TryGetCurrencyOfType(playerCurrencies, itemCurrency.CurrencyTypeId, out int playerCurrencyIndex))
                    return false;
                
                if (itemCurrency.Credits > playerCurrencies[playerCurrencyIndex].Credits)
                    return false;
            }

            return true;
        }
        
        /// <summary>
        /// Single-cost form of the check: a non-positive cost is always affordable, otherwise the
        /// wallet needs an entry of that type with at least as many credits.
        /// </summary>
        public static bool CanBuy(IReadOnlyList<Game.GCU3Currency> playerCurrencies, Game.GCU3Currency itemCurrency)
        {
            if (itemCurrency.Credits <= 0)
                return true;

            if(!TryGetCurrencyOfType(playerCurrencies, itemCurrency.CurrencyTypeId, out int playerCurrencyIndex))
                return false;
                
            if (itemCurrency.Credits > playerCurrencies[playerCurrencyIndex].Credits)
                return false;

            return true;
        }
        
        public static bool CanBuy(IReadOnlyList<Game.GCU3Currency> itemCurrencies)
        {
            // Requires the save strategy singleton to already hold the player save module with its
            // wallet loaded.
            var playerWallet = TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.Wallet.Currencies;
            
            foreach (Game.GCU3Currency itemCurrency in itemCurrencies)
            {
                if (itemCurrency.Credits <= 0)
                    continue;

                if(!TryGetCurrencyOfType(playerWallet, itemCurrency.CurrencyTypeId, out int playerCurrencyIndex))
                    return false;
                
                if (itemCurrency.Credits > playerWallet[playerCurrencyIndex].Credits)
                    return false;
            }

            return true;
        }

        public static bool TryBuyItem(IReadOnlyList<Game.GCU3Currency> playerCurrencies, IReadOnlyList<Game.GCU3Currency> itemCurrencies, out List<Game.GCU3Currency> playerCurrenciesAfterBuy)
        {
            // The result starts as a copy of the wallet in the same order, so an index found in
            // playerCurrencies addresses the same currency in the copy.
            playerCurrenciesAfterBuy = new List<Game.GCU3Currency>();
            playerCurrenciesAfterBuy.AddRange(playerCurrencies);
            
            foreach (Game.GCU3Currency itemCurrency in itemCurrencies)
            {
                if (itemCurrency.Credits <= 0)
                    continue;

                // Lookup and the credit check read the untouched input wallet, not the running
                // copy.
                if(!TryGetCurrencyOfType(playerCurrencies, itemCurrency.CurrencyTypeId, out int playerCurrencyIndex))
                    return false;
                
                if (itemCurrency.Credits > playerCurrencies[playerCurrencyIndex].Credits)
                    return false;

                // On a false return the out list is still assigned and may already carry
                // deductions for earlier cost entries.
                playerCurrenciesAfterBuy[playerCurrencyIndex] -= itemCurrency;
            }

            return true;
        }
        
        public static bool TryBuyItem(IReadOnlyList<Game.GCU3Currency> itemCurrencies, out List<Game.GCU3Currency> playerCurrenciesAfterBuy)
        {
            var playerWallet = TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3PlayerSaveModule>();
            playerCurrenciesAfterBuy = new List<Game.GCU3Currency>();
            playerCurrenciesAfterBuy.AddRange(playerWallet.PlayerSaveData.Wallet.Currencies);
            
            foreach (Game.GCU3Currency itemCurrency in itemCurrencies)
            {
                if (itemCurrency.Credits <= 0)
                    continue;

                if(!TryGetCurrencyOfType(playerWallet.PlayerSaveData.Wallet.Currencies, itemCurrency.CurrencyTypeId, out int playerCurrencyIndex))
                    return false;
                
                if (itemCurrency.Credits > playerWallet.PlayerSaveData.Wallet.Currencies[playerCurrencyIndex].Credits)
                    return false;

                playerCurrenciesAfterBuy[playerCurrencyIndex] -= itemCurrency;
            }

            return true;
        }
        
        public static bool TryGetCurrencyOfType(IReadOnlyList<Game.GCU3Currency> currencies, UniqueId currencyType, out int currencyIndex)
        {
            for (var i = 0; i < currencies.Count; i++)
            {
                if (currencies[i].CurrencyTypeId != currencyType) 
                    continue;
                
                currencyIndex = i;
                return true;
            }
            
            // Callers in this helper return before indexing whenever -1 comes back; on a hit the
            // index is that of the first entry with the requested type.
            currencyIndex = -1;
            return false;
        }
    }
}
