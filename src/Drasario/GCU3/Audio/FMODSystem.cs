using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Common;
using FMODUnity;
using UnityEngine;
using UnityEngine.Scripting;
#if UNITY_EDITOR
using UnityEditor;
#endif

namespace Drasario.GCU3.Audio
{
public class RuntimeBankData
{
    public int RefCount;
}

[Serializable]
[UseVisualElements]
public sealed class FMODBanksLoadingHandler
{
        private Dictionary<FMOD.GUID, string> _banksByEventCache;
        private Dictionary<FMOD.GUID, string> BanksByEventCache
        {
            get
            {
                if (_banksByEventCache is null)
                {
                    _banksByEventCache = new Dictionary<FMOD.GUID, string>();

                    foreach (var bankWithEvents in _handledBanks)
                    {
                        foreach (var eventGuid in bankWithEvents.EventGuids)
                        {
                            _banksByEventCache.TryAdd(eventGuid, bankWithEvents.BankName);
                        }
                    }
                }

                return _banksByEventCache;
            }
        }

        [Tooltip("How long to wait before actually unloading a bank after its last reference is released")]
        [SerializeField] private float _delayBeforeUnloading = 1f;

        [Tooltip("List of FMODBankWithEvents structs, used to build the event-to-bank mapping")]
        [SerializeField]
        private List<FMODBankWithEvents> _handledBanks = new List<FMODBankWithEvents>();

        // Runtime data for each bank, including reference count
        private Dictionary<string, RuntimeBankData> _loadedBanksRefCount = new Dictionary<string, RuntimeBankData>();

        // Returns true if loading was handled by a bank, false otherwise
        public bool TryHandleBankLoading(FMOD.GUID eventGUID)
        {
            if (!BanksByEventCache.TryGetValue(eventGUID, out var bankName))
            {
                return false;
            }

            if (!_loadedBanksRefCount.TryGetValue(bankName, out var bankData))
            {
                bankData = new RuntimeBankData();
                _loadedBanksRefCount.Add(bankName, bankData);
            }

            if (bankData.RefCount == 0)
            {
                // First reference, load the bank
                RuntimeManager.LoadBank(bankName);
            }

            bankData.RefCount++; // Increment reference count

            return true;
        }

        // Returns true if unloading was handled by a bank, false otherwise
        public bool TryHandleBankUnloading(FMOD.GUID eventGUID)
        {
            if (!BanksByEventCache.TryGetValue(eventGUID, out var bankName))
            {
                return false;
            }

            if (!_loadedBanksRefCount.TryGetValue(bankName, out var bankData))
            {
                // Bank not loaded, this would typically result in no operation but let bank system take responsibility
                return false;
            }

            bankData.RefCount--; // Decrement reference count

            if (bankData.RefCount == 0)
            {
                _ = DelayedUnloadBank(bankName, _delayBeforeUnloading); // Use defined delay
            }

            return true;
        }

        private async Task DelayedUnloadBank(string bankName, float delayBeforeUnloading)
        {
            // Wait for delay duration (convert to milliseconds for Task.Delay)
            await Task.Delay((int)(delayBeforeUnloading * Constants.SToMS));

            // Unload the bank
            RuntimeManager.UnloadBank(bankName);
        }
}
}
