using Drasario.Core.FileSystem;
using Drasario.GCU3.Game.Save;
using UnityEngine;
using UnityEngine.AddressableAssets;
using System.Collections.Generic;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Helpers to retrieve engineers settings
    /// </summary>
    public static class EngineersHelper
    {
        /// <summary>
        /// Both maps are built lazily on first use and kept for the life of the process.
        /// </summary>
        private static Dictionary<EngineerGender, List<string>> NamesByGender;
        private static Dictionary<EngineerGender, EngineerOutfits> OutfitsByGender;

        /// <summary>
        /// Retrieve the portrait of the provided engineer
        /// </summary>
        /// <param name="engineerProfile">Engineer of the profile</param>
        public static Sprite RetrievePortrait(GCU3EngineerSaveData engineerProfile)
        {
            if (!TryAffectPersistentFields())
            {
                Debug.LogError("There was an error in the engineers helper !");
                return null;
            }

            var outfits = RetrieveOutfits(engineerProfile);

            return null;
        }

        /// <summary>
        /// Return the count of nicknames available for a specific gender
        /// </summary>
        public static int NicknamesCount(EngineerGender gender)
        {
            if (!TryAffectPersistentFields())
            {
                Debug.LogError("There was an error in the engineers helper !");
                return 0;
            }

            if (NamesByGender.ContainsKey(gender))
                return NamesByGender[gender].Count;

            return 0;
        }
        
        /// <summary>
        /// Retrieve the nicknames of the provided engineer
        /// </summary>
        /// <param name="engineerProfile">Engineer of the profile</param>
        public static string RetrieveNickname(GTSProfile.GTSEngineerProfile engineerProfile)
        {
            if (!TryAffectPersistentFields())
            {
                Debug.LogError("There was an error in the engineers helper !");
                return null;
            }

            // NicknameUID is used as an index into the split name list, and an out-of-range index
            // returns an empty string.
            if (NamesByGender.TryGetValue(engineerProfile.Gender, out var nicknames)
                && nicknames.Count > engineerProfile.NicknameUID)
                return nicknames[engineerProfile.NicknameUID];

            return "";
        }

        /// <summary>
        /// Retrieve the bundle paths used to load an outfit
        /// </summary>
        /// <param name="engineerProfile">Engineer of the profile</param>
        public static EngineerOutfits RetrieveOutfits(GCU3EngineerSaveData engineerProfile)
        {
            if (!TryAffectPersistentFields())
            {
                Debug.LogError("There was an error in the engineers helper !");
                return null;
            }

            return null;
        }

        /// <summary>
        /// Retrieve the selected Outfit using the provided gender
        /// </summary>
        /// <param name="engineerGender">Engineer's gender</param>
        /// <returns>Returns a struct containing the bundle path of engineer's body when loaded with addressables</returns>
        public static EngineerOutfits RetrieveOutfits(EngineerGender engineerGender)
        {
            if (!TryAffectPersistentFields())
            {
                Debug.LogError("There was an error in the engineers helper !");
                return null;
            }

            if (OutfitsByGender.ContainsKey(engineerGender))
                return OutfitsByGender[engineerGender];

            return null;
        }

        /// <summary>
        /// Affect helper persistent fields
        /// </summary>
        /// <returns>Return true if all helper fields could be affected</returns>
        private static bool TryAffectPersistentFields()
        {
            // If the outfit asset is missing, this returns false and retries loading on the next
            // call.
            if (NamesByGender == null || OutfitsByGender == null)
            {
                var characterOutfitFile = DatabaseManager.Instance.GetScriptableObject<CharacterOutfits>();

                if (characterOutfitFile != null)
                {
                    NamesByGender = new Dictionary<EngineerGender, List<string>>();
                    NamesByGender.Add(EngineerGender.Male, SplitToFirstnames(characterOutfitFile.MaleEngineerOutfits.LocalizedNames));
                    NamesByGender.Add(EngineerGender.Female, SplitToFirstnames(characterOutfitFile.FemaleEngineerOutfits.LocalizedNames));

                    OutfitsByGender = new Dictionary<EngineerGender, EngineerOutfits>();
                    OutfitsByGender.Add(EngineerGender.Male, characterOutfitFile.MaleEngineerOutfits);
                    OutfitsByGender.Add(EngineerGender.Female, characterOutfitFile.FemaleEngineerOutfits);
                }

                return NamesByGender != null && OutfitsByGender != null;
            }

            return true;
        }
        
        private static List<string> SplitToFirstnames(Core.Localization.LocalizedString localizedString)
        {
            var result = new List<string>();
            // The localized text holds names separated by any of , . : ; and blank entries are
            // dropped. Entries keep their surrounding whitespace, for example "Ann, Bob" gives
            // "Ann" and " Bob".
            var splittedName = localizedString.Text.Split(',', '.', ':', ';');
            foreach (var splitted in splittedName)
            {
                // Dropping blank entries shifts the later indices, so NicknameUID counts only
                // non-blank names.
                if (splitted.Trim() != "")
                    result.Add(splitted);
            }

            return result;
        }
    }
}
