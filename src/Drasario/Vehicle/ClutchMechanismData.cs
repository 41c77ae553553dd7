/*
 * Serialized clutch settings: a list of inertia values, engaging and disengaging times, and the
 * output shaft's data. Clone copies another instance's values into this one, giving it a new
 * inertia list of its own while copying into the existing shaft object. GetInertia looks an
 * inertia up by gear, and the lifecycle overrides do nothing here.
 */
using Drasario.DOTS;
using Drasario.Serialization;
using System.Collections.Generic;

namespace Drasario.Vehicle
{
    public class ClutchMechanismData : MechanismData
    {
        [DtdSerializeField]
        private List<float> _inertiaList = new List<float>(2);

        [DtdSerializeField]
        private float _engagingTime;

        [DtdSerializeField]
        private float _disengagingTime;

        [DtdSerializeField]
        private ShaftData _outputShaftData = new ShaftData();


        public List<float> Inertias
        {
            get { return _inertiaList; }
        }

        public float EngagingTime
        {
            get { return _engagingTime; }
        }

        public float DisengagingTime
        {
            get { return _disengagingTime; }
        }

        public ShaftData OutputShaftData
        {
            get { return _outputShaftData; }
        }


        /// <summary>
        /// The argument must be a ClutchMechanismData: the as-cast gives null for any other type,
        /// and the first field read then throws NullReferenceException.
        /// </summary>
        public void Clone(IData data)
        {
            var clutchMechanismData = data as ClutchMechanismData;

            //Clone inertiaList
            _inertiaList = new List<float>();

            for (int iInertia = 0, count = clutchMechanismData._inertiaList.Count; iInertia < count; iInertia++)
            {
                _inertiaList.Add(clutchMechanismData._inertiaList[iInertia]);
            }

            _engagingTime = clutchMechanismData._engagingTime;
            _disengagingTime = clutchMechanismData._disengagingTime;

            _outputShaftData.Clone(clutchMechanismData._outputShaftData);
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


        /// <summary>
        /// The gear's enum value is used as the list index, so the list needs an entry at that
        /// position; a shorter list throws ArgumentOutOfRangeException.
        /// </summary>
        internal float GetInertia(ClutchGear gear)
        {
            return Inertias[(int)gear];
        }
    }
}
