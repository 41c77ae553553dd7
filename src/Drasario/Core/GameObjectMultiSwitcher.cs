/*
 * Keeps an inspector-filled array of named GameObject entries for IMultiSwitcher. The base
 * Switch(name) finds an entry through ElementsCount and GetElementAtIndex, then SwitchToElement
 * activates that entry's GameObject and deactivates the others. When the base passes null because
 * no name matched, every assigned GameObject is deactivated.
 */
using UnityEngine;

namespace Drasario.Core
{
    public class GameObjectMultiSwitcher : IMultiSwitcher<GameObject>
    {
        [SerializeField] private GameObjectElement[] _objectsToSwitch = new GameObjectElement[0];

        protected override int ElementsCount()
        {
            return _objectsToSwitch.Length;
        }

        protected override ISwitchableElement<GameObject> GetElementAtIndex(int index)
        {
            return _objectsToSwitch[index];
        }

        protected override void SwitchToElement(ISwitchableElement<GameObject> switchableElement)
        {
            for(int i = 0, count = _objectsToSwitch.Length; i < count; i++)
            {
                GameObjectElement elem = _objectsToSwitch[i];
                if(elem.Element != null)
                {
                    // The comparison is by reference, which works because the base hands back the
                    // very entry taken from this array.
                    if(elem == switchableElement)
                    {
                        elem.Element.SetActive(true);
                    }
                    else
                    {
                        elem.Element.SetActive(false);
                    }
                }
            }
        }

        [System.Serializable]
        private class GameObjectElement : ISwitchableElement<GameObject>
        {
            [SerializeField] private GameObject _gameObject = null;

            public override GameObject Element => _gameObject;
        }
    }
}
