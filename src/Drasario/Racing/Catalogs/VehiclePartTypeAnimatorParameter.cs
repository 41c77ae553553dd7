/*
 * Pairs a PartAnimatorParameter value, RaceMode by default, with the name of the animator
 * parameter it maps to, which is empty by default.
 */
using Drasario.Serialization;
using JetBrains.Annotations;

namespace Drasario.Racing.Catalogs
{
    public class VehiclePartTypeAnimatorParameter
    {
        [DtdSerializeField]
        private PartAnimatorParameter _parameter = PartAnimatorParameter.RaceMode;

        [DtdSerializeField]
        private string _parameterName = string.Empty;

        public PartAnimatorParameter Parameter => _parameter;

        public string ParameterName => _parameterName;
    }
}
