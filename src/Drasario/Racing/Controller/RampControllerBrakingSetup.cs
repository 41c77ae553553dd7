/*
 * Inspector-tuned response curve for brake input. Each CreateControllerStrategy call returns a new
 * RampControllerBrakingStrategy that keeps a reference to this setup, so later curve edits reach
 * it.
 */
using Drasario.Common;
using Drasario.Common.Tools;
using UnityEngine;

namespace Drasario.Racing.Controller
{
    [UseVisualElements]
    public class RampControllerBrakingSetup : IControllerBrakingSetup
    {
        [Header("Response Curve")] [SerializeField] [AnimationCurveBuilder]
        private AnimationCurve _responseCurve = new AnimationCurve();

        public AnimationCurve ResponseCurve => _responseCurve;

        public override IControllerBrakingStrategy CreateControllerStrategy()
        {
            return new RampControllerBrakingStrategy(this);
        }
    }
}
