/*
 * Holds a serialized list of slots, each tied to a vehicle description and holding one or more
 * preset items that pair a vehicle preset with AI parameters. It hands presets out at random, by
 * cycling through the slots in order, or by slot index. Whenever a preset is returned together
 * with AI settings, those settings come from GenerateRacerAiCreationSettings, which turns the
 * item's AI parameters into creation settings with opponent avoidance switched on. The index
 * lookups return null for a missing slot or a slot with no items, and
 * GetVehiclePresetItemsForIndex also returns null for a slot whose unlock condition reports it as
 * locked.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Serialization;
using UnityEngine;
using Drasario.Racing.Ai.DOTS;
using Drasario.Racing.Catalogs;
using Drasario.Common;
using Drasario.GCU3.AI;
using System;
using Drasario.Ai.DOTS;

namespace Drasario.GCU3.Vehicle.Configuration
{
    [UseVisualElements]
    public sealed class FreeplayVehiclePresetBank : ScriptableObject, IUnique
    {
        #region PUBLIC PROPERTIES
        public UniqueId UniqueId => _uniqueId;
        public int VehicleCount => _vehiclePresets.Count;
        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// Returns a random vehicle preset in the bank with its associated ai creation settings.
        /// </summary>
        /// <param name="aiCreationSettings">Creation settings associated with the vehicle.</param>
        /// <returns>Vehicle preset.</returns>
        public VehiclePreset GetRandomVehiclePreset(out RacerAiCreationSettings aiCreationSettings)
        {
            // A null or empty bank yields default values for both the preset and its AI settings.
            if(_vehiclePresets == null || _vehiclePresets.Count == 0)
            {
                aiCreationSettings = default;
                return default;
            }

            // Selection happens in two uniform stages, and Unity's int Range excludes its upper
            // bound. A slot is picked first, then an item within that slot, so an item's odds
            // depend on how many items share its slot. If slot A holds 1 item and slot B holds 4,
            // A's item is chosen half the time and each item in B one time in eight.
            VehiclePresetBankItem randomSlot = _vehiclePresets[UnityEngine.Random.Range(0, _vehiclePresets.Count)];
            VehiclePresetItem selectedVehiclePresetItem = randomSlot.VehiclePresets[UnityEngine.Random.Range(0, randomSlot.VehiclePresets.Count)];

            aiCreationSettings = GenerateRacerAiCreationSettings(selectedVehiclePresetItem.AIParameters);

            return selectedVehiclePresetItem.Preset;
        }

        /// <summary>
        /// Returns an ordered selection of vehicle presets in the bank.
        /// </summary>
        /// <param name="count">Number of vehicles requested.</param>
        /// <param name="aiCreationSettings">Creation settings associated with the vehicles.</param>
        /// <returns>Vehicle presets.</returns>
        public List<VehiclePreset> GetOrderedVehiclePresets(int count, out List<RacerAiCreationSettings> aiCreationSettings)
        {
            // An empty bank or a count of zero or less gives a null result list and a null
            // settings list.
            if(_vehiclePresets == null || _vehiclePresets.Count == 0 || count <= 0)
            {
                aiCreationSettings = default;
                return default;
            }

            int slotsCount = _vehiclePresets.Count;
            // slotsCount only sets the initial capacity; both lists grow as items are added.
            var vehiclePresets = new List<VehiclePreset>(slotsCount);
            aiCreationSettings = new List<RacerAiCreationSettings>(slotsCount);

            // Each of the count passes appends every item of slot i % slotsCount, so slots are
            // visited cyclically and the result length is the sum of the visited slots' item
            // counts. With slots of 2, 1 and 2 items and a count of 4, slots 0, 1, 2 and 0 are
            // visited and 7 presets come back, with each settings entry at the same index as its
            // preset.
            for (int i = 0; i < count; ++i)
            {
                int bankIndex = i % slotsCount;
                VehiclePresetBankItem slot = _vehiclePresets[bankIndex];

                foreach (VehiclePresetItem item in slot.VehiclePresets)
                {
                    RacerAiCreationSettings currentAiCreationSettings = GenerateRacerAiCreationSettings(item.AIParameters);

                    vehiclePresets.Add(item.Preset);
                    aiCreationSettings.Add(currentAiCreationSettings);
                }
            }

            return vehiclePresets;
        }

        public VehiclePreset GetFirstVehicleAtIndex(int index)
        {
            // These guards cover a missing bank, an out-of-range index and an empty slot; unlike
            // GetVehiclePresetItemsForIndex, this method does not check the unlock condition.
            if (_vehiclePresets == null || _vehiclePresets.Count == 0 || index < 0 || index >= _vehiclePresets.Count || _vehiclePresets[index].VehiclePresets.Count == 0)
            {
                return default;
            }

            return _vehiclePresets[index].VehiclePresets[0].Preset;
        }

        public List<VehiclePresetItem> GetVehiclePresetItemsForIndex(int index)
        {
            if (_vehiclePresets == null || _vehiclePresets.Count == 0 || index < 0 || index >= _vehiclePresets.Count || _vehiclePresets[index].VehiclePresets.Count == 0)
            {
                return default;
            }

            var vehiclePresetBankItem = _vehiclePresets[index];

            // A slot with no unlock condition counts as unlocked; a locked slot returns null, just
            // like a bad index.
            if (vehiclePresetBankItem.UnlockCondition != null && !vehiclePresetBankItem.UnlockCondition.IsUnlocked())
            {
                return default;
            }

            // This is the slot's own list, so any change the caller makes to it also changes the
            // bank.
            return vehiclePresetBankItem.VehiclePresets;
        }

        #endregion

        #region PRIVATE METHODS

        private RacerAiCreationSettings GenerateRacerAiCreationSettings(GCU3IAParameters aiParameters)
        {
            // An invalid skills id is mapped to 0; any other id is cast to int for the skill
            // profile.
            int skillsUid = aiParameters.IaSkillsId == UniqueId.Invalid ? 0 : (int)aiParameters.IaSkillsId;
            AiSkillProfileSettings aiSkillProfileSettings = new AiSkillProfileSettings(aiParameters.IaSkillLevel, skillsUid);

            return new RacerAiCreationSettings
            {
                AiSettingsPresetId = aiParameters.IaSettingsId,
                AiSkillProfileSettings = aiSkillProfileSettings,
                IsAiAvoidingOpponents = true, // desired behaviour in this game mode
            };
        }
        #endregion

        #region DTDSERIALIZEFIELD

        [SerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;

        [SerializeField]
        private List<VehiclePresetBankItem> _vehiclePresets;

        #endregion

        #region NESTED TYPES

        /// <summary>
        /// None of the methods above read VehicleDescriptionId; here it is only serialized data.
        /// </summary>
        [Serializable]
        public struct VehiclePresetBankItem
        {
            [UniqueIdLinker(typeof(VehicleDescription))]
            public UniqueId VehicleDescriptionId;
            public List<VehiclePresetItem> VehiclePresets;

            [SerializeReference, SerializeReferenceDropdown]
            public IVehiclePresetUnlockCondition UnlockCondition;
        }

        [Serializable]
        public struct VehiclePresetItem
        {
            public VehiclePreset Preset;
            public GCU3IAParameters AIParameters;
        }

        #endregion

    }
}
