using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Game.Save;
using Drasario.GCU3.Currency;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.Save
{
    /// <summary>
    /// Save data for the player's currencies, with one entry per currency type, plus a running
    /// total of prototype currency gained.
    /// </summary>
    public sealed class GCU3WalletSaveData : ISaveData
    {
        private static readonly byte CURRENT_VERSION = 1;
        private byte _serializedVersion = CURRENT_VERSION;

        private List<GCU3Currency> _currencies = new List<GCU3Currency>();
        private int _totalPrototypeGainedAmount = 0;

        private Action<GCU3Currency> _currencyModifiedEvent = null;

        /// <summary>
        /// Returns the currencies the player has.
        /// </summary>
        public IReadOnlyList<GCU3Currency> Currencies => _currencies;
        public int TotalPrototypeGainedAmount => _totalPrototypeGainedAmount;

        /// <summary>
        /// Fired when a currency is modified, either by add or remove. The parameter is the resulting amount of currency
        /// </summary>
        public event Action<GCU3Currency> CurrencyModified
        {
            add
            {
                // Removing before adding means a handler is never registered twice.
                _currencyModifiedEvent -= value;
                _currencyModifiedEvent += value;
            }
            remove
            {
                _currencyModifiedEvent -= value;
            }
        }

        /// <summary>
        /// This does nothing, so currencies and the prototype total survive a Reset of the player
        /// data.
        /// </summary>
        public void Reset()
        {

        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            HandleVersion(serializer);

            serializer.SerializeObjects(ref _currencies, "Credits");
            serializer.Serialize(ref _totalPrototypeGainedAmount, "totalPrototypeGainedAmount");
        }

        /// <summary>
        /// Used for the safe data version checker
        /// </summary>
        public byte GetCurrentVersion() => CURRENT_VERSION;

        public bool TryGetCurrency(in UniqueId currencyUniqueId, out GCU3Currency currency)
        {
            var currenciesCount = _currencies.Count;
            for (int i = 0; i < currenciesCount; i++)
            {
                var currentCurrency = _currencies[i];
                if (currentCurrency.CurrencyTypeId == currencyUniqueId)
                {
                    currency = currentCurrency;
                    return true;
                }
            }
            // When the currency is not found, the out value is zero credits with UniqueId.Invalid
            // as its type.
            currency = new GCU3Currency(0, UniqueId.Invalid);
            return false;
        }

        /// <summary>
        /// Add the amount of Credits to the player Wallet.
        /// </summary>
        public void AddCurrencyToWallet(GCU3Currency currency)
        {
            var currenciesCount = _currencies.Count;
            for (int i = 0; i < currenciesCount; i++)
            {
                var currentCurrency = _currencies[i];
                if (currentCurrency.CurrencyTypeId == currency.CurrencyTypeId)
                {
                    // The existing entry is replaced with the summed value, and the event receives
                    // the new total, not the amount added.
                    _currencies[i] = currentCurrency + currency;
                    AddTotalGainedAmount(currency);
                    _currencyModifiedEvent?.Invoke(_currencies[i]);
                    return;
                }
            }

            _currencies.Add(currency);
            AddTotalGainedAmount(currency);
            _currencyModifiedEvent?.Invoke(currency);
        }

        /// <summary>
        /// Add an amount of currency to the player Wallet of the currency having the specified UniqueId. A currency with the property of the provided UniqueId will be created if it doesn't already exist.
        /// </summary>
        public void AddCurrencyToWallet(in UniqueId currencyUniqueId, int amount)
        {
            var currency = new GCU3Currency(amount, currencyUniqueId);
            var currenciesCount = _currencies.Count;
            for (int i = 0; i < currenciesCount; i++)
            {
                var currentCurrency = _currencies[i];
                if (currentCurrency.CurrencyTypeId == currencyUniqueId)
                {
                    _currencies[i] = currentCurrency + currency;
                    AddTotalGainedAmount(currency);
                    _currencyModifiedEvent?.Invoke(_currencies[i]);
                    return;
                }
            }

            _currencies.Add(currency);
            AddTotalGainedAmount(currency);
            _currencyModifiedEvent?.Invoke(currency);
        }

        /// <summary>
        /// Set an amount of currency to the player Wallet of the currency having the specified UniqueId. A currency with the property of the provided UniqueId will be created if it doesn't already exist.
        /// </summary>
        public void SetCurrencyToWallet(in UniqueId currencyUniqueId, int amount)
        {
            // The gained total changes by the difference from the old amount. For example, setting
            // 50 over 80 subtracts 30, so the total can go down.
            var currency = new GCU3Currency(amount, currencyUniqueId);
            var currenciesCount = _currencies.Count;
            for (int i = 0; i < currenciesCount; i++)
            {
                if (_currencies[i].CurrencyTypeId == currencyUniqueId)
                {
                    var beforeCurrency = new GCU3Currency(_currencies[i].Credits, _currencies[i].CurrencyTypeId);
                    _currencies[i] = currency;
                    
                    AddTotalGainedAmount(currency - beforeCurrency);
                    _currencyModifiedEvent?.Invoke(_currencies[i]);
                    return;
                }
            }

            _currencies.Add(currency);
            AddTotalGainedAmount(currency);
            _currencyModifiedEvent?.Invoke(currency);
        }

        private void HandleVersion(ISerializer serializer)
        {
            if (serializer.IsWriting())
            {
                _serializedVersion = CURRENT_VERSION;
            }

            serializer.Serialize(ref _serializedVersion, "v");
        }

        private void AddTotalGainedAmount(GCU3Currency currency)
        {
            // The database is looked up on every change; only the prototype currency type adds to
            // the total. A negative amount lowers the total.
            var currencyTypeDataMapper = DatabaseManager.Instance.GetScriptableObject<CurrencyTypeDataMapper>();
            if (currency.CurrencyTypeId == currencyTypeDataMapper.PrototypeUid)
            {
                _totalPrototypeGainedAmount += currency.Credits;
            }
        }
    }
}
