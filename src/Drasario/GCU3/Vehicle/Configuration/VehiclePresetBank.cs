/*
 * Asset holding a list of vehicle presets, each paired with AI parameters. It hands out presets
 * for AI racers in three ways: one at random, several in cyclic order, or several shuffled. Every
 * returned preset comes with AI creation settings built from its own entry's parameters, in a
 * parallel list or out value. An empty or unassigned list, or a non-positive count, yields null.
 */
using System.Collections.Generic;
using Drasario.Ai.DOTS;
using Drasario.Common;
using Drasario.Core;
using Drasario.GCU3.AI;
using Drasario.Racing.Ai.DOTS;
using UnityEngine;

namespace Drasario.GCU3.Vehicle.Configuration
{
    [UseVisualElements]
    public sealed class VehiclePresetBank : ScriptableObject, IUnique
    {
        [System.Serializable]
        public struct VehiclePresetBankItem
        {
            public VehiclePreset Preset;
            public GCU3IAParameters AIParameters;
        }

        [SerializeField]
        private List<VehiclePresetBankItem> _vehiclePresets;
        [SerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;
        public UniqueId UniqueId => _uniqueId;

        public int PresetCount => _vehiclePresets.Count;

        public VehiclePreset GetRandomVehiclePreset(out RacerAiCreationSettings aiCreationSettings)
        {
            if (_vehiclePresets == null || _vehiclePresets.Count == 0)
            {
                aiCreationSettings = default;
                return null;
            }

            // Unity's integer Random.Range excludes its upper bound, so the index falls between 0
            // and Count-1.
            VehiclePresetBankItem bankItem = _vehiclePresets[Random.Range(0, _vehiclePresets.Count)];
            aiCreationSettings = GenerateRacerAiCreationSettings(bankItem.AIParameters);
                
            return bankItem.Preset;
        }

        public List<VehiclePreset> GetOrderedVehiclePresets(int count, out List<RacerAiCreationSettings> aiCreationSettings)
        {
            if (_vehiclePresets == null || _vehiclePresets.Count == 0 || count <= 0)
            {
                aiCreationSettings = null;
                return null;
            }

            // Go over the vehicle constantly as much as necessary to fit within the selected count
            int presetsCount = _vehiclePresets.Count;
            // The initial capacity is the bank size, but the lists grow past it when count is
            // larger.
            List<VehiclePreset> presets = new List<VehiclePreset>(presetsCount);
            aiCreationSettings = new List<RacerAiCreationSettings>(presetsCount);
            for (int i = 0; i < count; i++)
            {
                // Cycles through the bank. With 3 presets and a count of 5, the indices are
                // 0,1,2,0,1, and index i of both lists comes from the same entry.
                int index = i % presetsCount;
                VehiclePresetBankItem bankItem = _vehiclePresets[index];
                RacerAiCreationSettings aiCreationSetting = GenerateRacerAiCreationSettings(bankItem.AIParameters);

                presets.Add(bankItem.Preset);
                aiCreationSettings.Add(aiCreationSetting);
            }

            return presets;
        }

        public List<VehiclePreset> GetShuffledVehiclePresets(int count, out List<RacerAiCreationSettings> aiCreationSettings)
        {
            if (_vehiclePresets == null || _vehiclePresets.Count == 0 || count <= 0)
            {
                aiCreationSettings = null;
                return null;
            }

            List<VehiclePresetBankItem> shuffledPresets = new List<VehiclePresetBankItem>();

            // Appends whole copies of the bank until there are at least count entries. With 3
            // presets and a count of 5, that gives 6 entries.
            while (shuffledPresets.Count < count)
            {
                shuffledPresets.AddRange(_vehiclePresets);
            }

            Drasario.Core.Maths.RandomTools.Shuffle(ref shuffledPresets);
            // Keeps the first count entries after shuffling. In the example above, 5 of the 6
            // entries remain, so each preset appears once or twice.
            shuffledPresets = shuffledPresets.GetRange(0, count);
            List<VehiclePreset> presets = new List<VehiclePreset>(count);
            aiCreationSettings = new List<RacerAiCreationSettings>(count);
            for (int i = 0; i < count; i++)
            {
                VehiclePresetBankItem bankItem = shuffledPresets[i];
                RacerAiCreationSettings aiCreationSetting = GenerateRacerAiCreationSettings(bankItem.AIParameters);

                presets.Add(bankItem.Preset);
                aiCreationSettings.Add(aiCreationSetting);
            }

            return presets;
        }

        public VehiclePreset GetVehicleAtIndex(int index)
        {
            // Any index outside the list returns null instead of throwing.
            if (_vehiclePresets == null || _vehiclePresets.Count == 0 || index < 0 || index >= _vehiclePresets.Count)
            {
                return null;
            }

            return _vehiclePresets[index].Preset;
        }

        private RacerAiCreationSettings GenerateRacerAiCreationSettings(GCU3IAParameters aiParameters)
        {
            // An invalid skills id falls back to profile 0.
            int iaProfileId = aiParameters.IaSkillsId == UniqueId.Invalid ? 0 : (int)aiParameters.IaSkillsId;
            AiSkillProfileSettings aiSkillProfileSettings = new AiSkillProfileSettings(aiParameters.IaSkillLevel, iaProfileId);
            // Every generated setting has opponent avoidance turned on, whatever the parameters
            // say.
            RacerAiCreationSettings aiCreationSetting = new RacerAiCreationSettings
            {
                AiSettingsPresetId = aiParameters.IaSettingsId,
                AiSkillProfileSettings = aiSkillProfileSettings,
                IsAiAvoidingOpponents = true,
            };

            return aiCreationSetting;
        }
    }
}
