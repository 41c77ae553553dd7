/*
 * Serialized differential settings made of two output shaft descriptions. Clone copies both shafts
 * from another instance into the existing shaft objects, and the lifecycle overrides do nothing.
 */
using Drasario.Serialization;


namespace Drasario.Vehicle
{
    public class DifferentialMechanismData : MechanismData
    {
        #region Fields

        [DtdSerializeField]
        private ShaftData _firstOutputShaftData = new ShaftData();

        [DtdSerializeField]
        private ShaftData _secondOutputShaftData = new ShaftData();

        #endregion Fields



        #region Properties

        public ShaftData FirstOutputShaftData
        {
            get { return _firstOutputShaftData; }
        }

        public ShaftData SecondOutputShaftData
        {
            get { return _secondOutputShaftData; }
        }

        #endregion Properties



        #region Methods

        /// <summary>
        /// The argument must be a DifferentialMechanismData; for any other type the as-cast yields
        /// null and the first field read throws NullReferenceException.
        /// </summary>
        public void Clone(IData data)
        {
            var differentialMechanismData = data as DifferentialMechanismData;

            _firstOutputShaftData.Clone(differentialMechanismData._firstOutputShaftData);
            _secondOutputShaftData.Clone(differentialMechanismData._secondOutputShaftData);
        }


        public override void OnPostDeserialize()
        {

        }

        public override void OnPreRemove()
        {

        }

        public override void CreateNativeCurves()
        {

        }

        #endregion Methods
    }
}
