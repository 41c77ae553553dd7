using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Contains all the data representing the Engineers and their appearance. Also link to where their data is stored
    /// </summary>
    public class CharacterOutfits : ScriptableObject
    {
        /// <summary>
        /// Getter of the male outfit settings
        /// </summary>
        public EngineerOutfits MaleEngineerOutfits => _maleEngineerOutfits;
        
        /// <summary>
        /// Getter of the female outfit settings
        /// </summary>
        public EngineerOutfits FemaleEngineerOutfits => _femaleEngineerOutfits;

        /// <summary>
        /// Helper function to get engineer outfits using a gender
        /// </summary>
        /// <param name="gender">Gender to use for retrieving the proper outfit</param>
        /// <returns>Returns the EngineerOutfits according to the gender provided</returns>
        public EngineerOutfits GetEngineerOutfits(EngineerGender gender)
        {
            // Any value other than Male or Female throws, unlike EngineersHelper, which returns
            // null for an unknown gender.
            switch (gender)
            {
                case EngineerGender.Male:
                    return _maleEngineerOutfits;
                case EngineerGender.Female:
                    return _femaleEngineerOutfits;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(gender), gender, null);
            }
        }
        
        [SerializeField] private EngineerOutfits _maleEngineerOutfits;
        [SerializeField] private EngineerOutfits _femaleEngineerOutfits;
    }
}
