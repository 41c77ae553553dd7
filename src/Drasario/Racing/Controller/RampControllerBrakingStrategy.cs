/*
 * The brake output is the setup's response curve evaluated at the raw input, so it depends only on
 * that input. Once Dispose has cleared the setup, the raw input is returned unchanged.
 */
using Drasario.Common;

namespace Drasario.Racing.Controller
{
    public sealed class RampControllerBrakingStrategy : IControllerBrakingStrategy
    {
        private RampControllerBrakingSetup _setup;

        public RampControllerBrakingStrategy(RampControllerBrakingSetup setup)
        {
            _setup = setup;
        }

        public override void Dispose()
        {
            _setup = null;
            base.Dispose();
        }

        public override float ComputeBrakingPosition(float rawInput, float brakingPosition)
        {
            if (_setup == null)
                return rawInput;

            return _setup.ResponseCurve.Evaluate(rawInput);
        }
    }
}
