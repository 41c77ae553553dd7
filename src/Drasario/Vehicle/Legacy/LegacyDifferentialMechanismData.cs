/*
 * Wraps the two output shafts of a differential. Convert passes each source shaft to the
 * LegacyShaftData instance this object already owns.
 */
using System;
using System.Text;

using Drasario.Serialization;

namespace Drasario.Vehicle.Legacy
{
    /// <summary>
    /// Legacy differential format, holding two output shafts that are each converted in place.
    /// </summary>
    [Serializable]
    public class LegacyDifferentialMechanismData : IData
    {
        [DtdSerializeField] private LegacyShaftData _firstOutputShaftData = new LegacyShaftData();
        [DtdSerializeField] private LegacyShaftData _secondOutputShaftData = new LegacyShaftData();

        /// <summary>
        /// Returns the field itself, not a copy. A reference taken before Convert therefore sees
        /// the values that Convert writes.
        /// </summary>
        public LegacyShaftData FirstOutputShaftData
        {
            get { return _firstOutputShaftData; }
        }

        public LegacyShaftData SecondOutputShaftData
        {
            get { return _secondOutputShaftData; }
        }

        internal void Convert(DifferentialMechanismData differentialData)
        {
            _firstOutputShaftData.Convert(differentialData.FirstOutputShaftData);
            _secondOutputShaftData.Convert(differentialData.SecondOutputShaftData);
        }
    }
}
