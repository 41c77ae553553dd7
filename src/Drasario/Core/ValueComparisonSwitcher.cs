/*
 * Shows one of three GameObjects chosen by comparing a value with _valueToCompareTo. The array is
 * indexed by CompareResult: Greater at 0, Lesser at 1, Equals at 2. CompareAndSwitch first
 * disables all three, then calls one virtual hook, so subclasses can change what each outcome
 * does.
 */
using UnityEngine;
using Drasario.Common;

namespace Drasario.Core
{
    public class ValueComparisonSwitcher : MonoBehaviour
    {
        protected enum CompareResult { Greater, Lesser, Equals }

        [SerializeField, EnumArray(typeof(CompareResult))]
        private GameObject[] _objectsToSwitch = new GameObject[System.Enum.GetValues(typeof(CompareResult)).Length];

        [SerializeField] private float _valueToCompareTo;


        public float ValueToCompareTo => _valueToCompareTo;
        public GameObject[] ObjectsToSwitch => _objectsToSwitch;

        /// <summary>
        /// With a threshold of 5, the value 7 enables slot 0, 5 enables slot 2 and 3 enables slot
        /// 1. Equality is an exact float comparison, and NaN fails both tests, so it lands on
        /// Lesser.
        /// </summary>
        public virtual void CompareAndSwitch(float value)
        {
            DisableAll();

            //greater than
            if (value > _valueToCompareTo)
            {
                SwitchToGreater(value);
                return;
            }
            //equals to
            if (value == _valueToCompareTo)
            {
                SwitchToEquals(value);
                return;
            }
            //lesser than
            SwitchToLesser(value);
        }

        public void CompareAndSwitch(int value)
        {
            // Integers above 2^24 can round when converted; 16777217 becomes 16777216 and so
            // compares equal to that threshold.
            CompareAndSwitch((float)value);
        }
        public virtual void DisableAll()
        {
            for (int i = 0; i < _objectsToSwitch.Length; i++)
            {
                if (_objectsToSwitch[i] != null)
                {
                    _objectsToSwitch[i].SetActive(false);
                }
            }
        }


        protected virtual void SwitchToGreater(float value)
        {
            // An unassigned slot is skipped, so that outcome leaves every object disabled.
            if (_objectsToSwitch[(int)CompareResult.Greater] != null)
            {
                _objectsToSwitch[(int)CompareResult.Greater].SetActive(true);
            }
        }
        protected virtual void SwitchToEquals(float value)
        {
            if (_objectsToSwitch[(int)CompareResult.Equals] != null)
            {
                _objectsToSwitch[(int)CompareResult.Equals].SetActive(true);
            }
        }
        protected virtual void SwitchToLesser(float value)
        {
            if (_objectsToSwitch[(int)CompareResult.Lesser] != null)
            {
                _objectsToSwitch[(int)CompareResult.Lesser].SetActive(true);
            }
        }
    }
}
