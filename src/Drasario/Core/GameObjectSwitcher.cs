using UnityEngine;

namespace Drasario.Core
{
    public class GameObjectSwitcher : ISwitcher
    {
        [SerializeField] private GameObject[] _onObjects;
        [SerializeField] private GameObject[] _offObjects;

        public override void Switch(bool isOn)
        {
            // The base call stores the state in IsOn first; the object changes come after it.
            base.Switch(isOn);
            SwitchObjects(isOn);
        }

        /// <summary>
        /// Objects in _onObjects follow isOn and objects in _offObjects get the opposite; null
        /// arrays and empty slots are skipped.
        /// </summary>
        protected virtual void SwitchObjects(bool isOn)
        {
            if(_onObjects != null)
            {
                for(int i = 0; i < _onObjects.Length; i++)
                {
                    if(_onObjects[i]!=null) _onObjects[i].SetActive(isOn);
                }
            }
            if(_offObjects != null)
            {
                for(int j = 0; j < _offObjects.Length; j++)
                {
                    if(_offObjects[j]!=null) _offObjects[j].SetActive(!isOn);
                }
            }
        }
    }
}
