/*
 * Serializable descriptions for a points ladder: one configuration with working and localized
 * names, and steps that each carry names and a points range.
 */
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Game.Leagues
{
    public class LadderConfigurationDescription : IDescription
    {
        [DtdSerializeField]
        string _workingName = "Progression working name";
        public string WorkingName => _workingName;

        [DtdSerializeField]
        Drasario.Core.Localization.LocalizedString _name = new Drasario.Core.Localization.LocalizedString();
        public Drasario.Core.Localization.LocalizedString Name => _name;

        [DtdSerializeField]
        Drasario.Core.Localization.LocalizedString _pointsName = new Drasario.Core.Localization.LocalizedString();
        public Drasario.Core.Localization.LocalizedString PointsName => _pointsName;
    }

    public class LadderStepDescription : IDescription
    {
        [DtdSerializeField]
        string _workingName = "League X (working name)";
        public string WorkingName => _workingName;

        [DtdSerializeField]
        Drasario.Core.Localization.LocalizedString _name = new Drasario.Core.Localization.LocalizedString();
        public Drasario.Core.Localization.LocalizedString Name => _name;

        /// <summary>
        /// LadderCatalog reads the range as LowerBound inclusive to HigherBound exclusive.
        /// </summary>
        [DtdSerializeField]
        int _lowerBound = 0;
        public int LowerBound => _lowerBound;

        [DtdSerializeField]
        int _higherBound = 0;
        public int HigherBound => _higherBound;

        public float GetProgressionPercentage(int points) 
        { 
            // Linear position within the step, clamped to 0..1: bounds 100 and 200 give 0.5 for
            // 150, 0 for 80 and 1 for 250.
            return Mathf.Clamp01((float)(points - _lowerBound) / (float)(_higherBound - _lowerBound));
        }
    }
}
