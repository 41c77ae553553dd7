/*
 * Settings asset reached through the inherited Instance. Its public fields are Unity-serialized
 * values with no defaults set in code.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.Common
{
    public class TelemetryConfigurationSingleton : SingletonScriptableObject<TelemetryConfigurationSingleton>
    {
        public bool StartWithBurn;
        public float SharpCurveRadius;
        public float MediumCurveRadius;
        public float WideCurveRadius;
        public float TractionControlRatio;
    }
}
