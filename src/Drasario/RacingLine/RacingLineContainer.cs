using UnityEngine;
using Drasario.Serialization;
using Drasario.Dtd;

namespace Drasario.RacingLine
{
    /// <summary>
    /// The data of the raging line is save in this container
    /// </summary>
    public class RacingLineContainer : DtdScriptableObject<RacingLineContainer.RacingLineData>
    {
        /// <summary>
        /// Wraps the single racing line so the container's serializer can store it; the field is
        /// hidden from the inspector and written only through the property.
        /// </summary>
        [System.Serializable]
        public class RacingLineData  
        {
            [UnityEngine.SerializeField, HideInInspector, DtdSerializeField]
            private RacingLine _racingLine = null;
            public RacingLine RacingLine
            {
                get => _racingLine;
                set => _racingLine = value;
            }
        }
    }
}
