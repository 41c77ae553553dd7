using System;
using System.Collections.Generic;
using System.Text;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using UnityEngine;

namespace Drasario.GCU3.Game.LoadingScreen
{
// Repeat of IGCU3LoadingScreenSingleRule, not built: the copy in src/Drasario/Ai/DOTS/AiOvertakingSettingsBlobAssets.cs is (it documents each parameter).
#if DRASARIO_REPEATS
    /// <summary>
    /// A rule that is checked to determine if a LoadingScreen in a pool should be displayed or not.
    /// </summary>
    public interface IGCU3LoadingScreenSingleRule
    {
        /// <summary>
        /// Parameters are passed by in reference; implementations may ignore any of them.
        /// </summary>
        bool Validates(in ProjectSpecificGameMode sourceMode, in ProjectSpecificGameMode targetMode, in IGameModeData gameModeData);
    }
#endif
    
    /// <summary>
    /// Rule checking what game mode were involved in the transition
    /// </summary>
    [Serializable]
    public sealed class LoadingScreenSingleRule_GameModes : IGCU3LoadingScreenSingleRule
    {
        [Tooltip("Fill with target game modes that validates this rule. Leave empty for any GameMode.")]
        [SerializeField] 
        private List<ProjectSpecificGameMode> _eligibleTargetModes = new List<ProjectSpecificGameMode>();
        [Tooltip("Fill with source game modes that validates this rule. Leave empty for any GameMode.")]
        [SerializeField] 
        private List<ProjectSpecificGameMode> _eligibleSourceModes = new List<ProjectSpecificGameMode>();

        public override string ToString()
        {
            StringBuilder ret = new StringBuilder("");
            
            if(_eligibleSourceModes.Count == 0)
                ret.Append("Any");
            else
            {
                for (int i = 0; i < _eligibleSourceModes.Count; i++)
                {
                    ProjectSpecificGameMode mode = _eligibleSourceModes[i];
                    ret.AppendFormat("{0}, ", mode.ToString());
                }
                // Drops the trailing ", " left by the last appended mode.
                ret.Remove(ret.Length-2,2);
            }
            
            ret.Append(" -> ");
            
            if(_eligibleTargetModes.Count == 0)
                ret.Append("Any");
            else
            {
                for (int i = 0; i < _eligibleTargetModes.Count; i++)
                {
                    ProjectSpecificGameMode mode = _eligibleTargetModes[i];
                    ret.AppendFormat("{0}, ", mode.ToString());
                }
                ret.Remove(ret.Length-2,2);
            }
            
            
            return ret.ToString();
        }
        
        public bool Validates(in ProjectSpecificGameMode sourceMode, in ProjectSpecificGameMode targetMode, in IGameModeData gameModeData)
        {
            // Both sides must match, and an empty list on either side accepts any mode.
            return ValidatesSourceMode(in sourceMode) && ValidatesTargetMode(in targetMode);
        }

        private bool ValidatesSourceMode(in ProjectSpecificGameMode sourceMode)
        {
            int count = _eligibleSourceModes.Count;
            if(count == 0)
                return true;
            
            for (int i = 0; i < count; i++)
            {
                if (_eligibleSourceModes[i] == sourceMode)
                    return true;
            }

            return false;
        }
        
        private bool ValidatesTargetMode(in ProjectSpecificGameMode targetMode)
        {
            int count = _eligibleTargetModes.Count;
            if(count == 0)
                return true;
            
            for (int i = 0; i < count; i++)
            {
                if (_eligibleTargetModes[i] == targetMode)
                    return true;
            }

            return false;
        }
    }
    
    /// <summary>
    /// Rule checking what country is running content in the target gamemode
    /// </summary>
    [Serializable]
    public sealed class LoadingScreenSingleRule_Country : IGCU3LoadingScreenSingleRule
    {
        [Tooltip("Fill with countries that validates this rule. Leave empty for any country.")]
        [SerializeField] 
        [UniqueIdLinkerAttribute(typeof(GCU3.Catalogs.CountryDescription))]
        private List<UniqueId> _eligibleCountries = new List<UniqueId>();
        public override string ToString()
        {
            StringBuilder ret = new StringBuilder("");
            if (_eligibleCountries.Count != 0)
            {
                ret.Append(" in ");
                for (int i = 0; i < _eligibleCountries.Count; i++)
                {
                    UniqueId countryId = _eligibleCountries[i];
                    ret.AppendFormat("{0}, ", countryId.ToString());
                }

                ret.Remove(ret.Length-2,2);
            }
            
            return ret.ToString();
        }
        
        public bool Validates(in ProjectSpecificGameMode sourceMode, in ProjectSpecificGameMode targetMode, in IGameModeData gameModeData)
        {
            int count = _eligibleCountries.Count;
            if(count == 0)
                return true;
            
            // Game mode data without a country gives UniqueId.Invalid, which only matches if that
            // value is in the list.
            UniqueId targetCountry = GetCountry(gameModeData);
            
            for (int i = 0; i < count; i++)
            {
                if (_eligibleCountries[i] == targetCountry)
                    return true;
            }

            return false;
        }

        private UniqueId GetCountry(in IGameModeData gameModeData)
        {
            if (gameModeData is ICountryGameModeData countryData)
            {
                return countryData.CountryId;
            }

            return UniqueId.Invalid;
        }
    }
    
    /// <summary>
    /// Rule checking what was the last chapter successfully done
    /// </summary>
    [Serializable]
    public sealed class LoadingScreenSingleRule_LastChapter : IGCU3LoadingScreenSingleRule
    {
        /// <summary>
        /// Only the LastCompletedChapter of the manager is compared, so the rule holds only while
        /// that value reflects the chapter just completed.
        /// </summary>
        [Tooltip("Fill with chapters that validates this rule. Leave empty for any chapter. Only correct for the next loading after a chapter is completed.")]
        [SerializeField] 
        [UniqueIdLinkerAttribute(typeof(GCU3.Catalogs.ChapterDescription))]
        private List<UniqueId> _eligibleChapters = new List<UniqueId>();
        
        public override string ToString()
        {
            StringBuilder ret = new StringBuilder("");
            if (_eligibleChapters.Count > 0)
            {
                ret.Append(" (only after chapters ");
                for (int i = 0; i < _eligibleChapters.Count; i++)
                {
                    UniqueId chapterId = _eligibleChapters[i];
                    ret.AppendFormat("{0}, ", chapterId.ToString());
                }

                ret.Remove(ret.Length-2,2);
                ret.Append(")");
            }
            
            return ret.ToString();
        }

        public bool Validates(in ProjectSpecificGameMode sourceMode, in ProjectSpecificGameMode targetMode, in IGameModeData gameModeData)
        {
            int count = _eligibleChapters.Count;
            if(count == 0)
                return true;
            
            // Requires the loading screen manager instance to exist whenever the list is not
            // empty.
            UniqueId lastCompletedChapter = GCU3LoadingScreenManager.Instance.LastCompletedChapter;
            
            for (int i = 0; i < count; i++)
            {
                if (_eligibleChapters[i] == lastCompletedChapter)
                    return true;
            }

            return false;
        }
        
        private UniqueId GetCountry(in IGameModeData gameModeData)
        {
            if (gameModeData is ICountryGameModeData countryData)
            {
                return countryData.CountryId;
            }

            return UniqueId.Invalid;
        }
    }
    
    /// <summary>
    /// Rule checking if the target game mode has Highway setup
    /// </summary>
    [Serializable]
    public sealed class LoadingScreenSingleRule_Highway : IGCU3LoadingScreenSingleRule
    {
        [Tooltip("Is the target game mode happening on a highway ?")]
        [SerializeField] private bool _isHighway = true;

        public override string ToString()
        {
            return _isHighway ? "[Highway ONLY]" : "[Highway EXCLUDED]";
        }
        
        public bool Validates(in ProjectSpecificGameMode sourceMode, in ProjectSpecificGameMode targetMode, in IGameModeData gameModeData)
        {
            // Anything that is not race data counts as not being on a highway, so it passes only
            // rules excluding highways.
            if (!(gameModeData is global::Drasario.Racing.Game.RaceModeData raceData))
                return !_isHighway;
            
            GCU3.Catalogs.TopologyDescription topology = Race.GCU3RaceModeHelpers.GetRaceTopology(raceData.Race);
            // A race with no topology is treated like a non highway race.
            if (topology == null)
                return !_isHighway;
            
            return topology.IsHighway == _isHighway;
        }
    }
}
