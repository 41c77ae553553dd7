/*
 * Serialized set of three engine scale factors, for low-rpm torque, high-rpm torque and rpm,
 * stored as DtdObscuredFloat and exposed as plain floats through explicit casts. Each defaults to
 * 1.0. Clone copies the three values after the base class copy, and the other overrides are empty.
 */
using Drasario.Common;
using Drasario.Serialization;


namespace Drasario.Vehicle
{
    public class EngineMechanismParamsData : IParamsData<EngineMechanismParamsData>
    {
        #region Fields

        [DtdSerializeField]
        private DtdObscuredFloat _lowRpmTorqueCurveScale = (DtdObscuredFloat)1.0f;

        [DtdSerializeField]
        private DtdObscuredFloat _highRpmTorqueCurveScale = (DtdObscuredFloat)1.0f;

        [DtdSerializeField]
        private DtdObscuredFloat _rpmScale = (DtdObscuredFloat)1.0f;

        #endregion Fields



        #region Properties

        public float LowRpmTorqueCurveScale
        {
            get { return (float)_lowRpmTorqueCurveScale; }
        }

        public float HighRpmTorqueCurveScale
        {
            get { return (float)_highRpmTorqueCurveScale; }
        }

        public float RpmScale
        {
            get { return (float)_rpmScale; }
        }

        #endregion Properties



        #region Methods

        /// <summary>
        /// The base copy runs first, and the three fields are then assigned from the source.
        /// </summary>
        public override void Clone(EngineMechanismParamsData paramsData)
        {
            base.Clone(paramsData);

            _lowRpmTorqueCurveScale = paramsData._lowRpmTorqueCurveScale;
            _highRpmTorqueCurveScale = paramsData._highRpmTorqueCurveScale;
            _rpmScale = paramsData._rpmScale;

        }


        public override void OnPostDeserialize()
        {

        }

        public override void CreateNativeCurves()
        {

        }

        public override void Dispose()
        {

        }

        #endregion Methods
    }
}
