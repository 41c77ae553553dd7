/*
 * Turns its listed GameObjects on or off once, in Start, according to the running platform. It
 * supplies the inherited IFlagSwitcher with the entry array and plain enum equality, so every
 * object is deactivated when Application.platform appears in BlackListFlags and activated
 * otherwise.
 */
using UnityEngine;

namespace Drasario.Core
{
    public class GameObjectPlatformSwitcher : IFlagSwitcher<GameObject, RuntimePlatform>
    {
        [SerializeField] private GameObjectElement[] _objectsToSwitch = new GameObjectElement[0];


        protected override ISwitchableElement<GameObject>[] GetArray()
        {
            return _objectsToSwitch;
        }

        protected override bool Equal(RuntimePlatform flag1, RuntimePlatform flag2)
        {
            return flag1 == flag2;
        }

        protected override void SwitchElement(ISwitchableElement<GameObject> switchableElement, bool switchValue)
        {
            // The cast succeeds because the base only passes entries taken from _objectsToSwitch
            // through GetArray.
            GameObjectElement elem = switchableElement as GameObjectElement;
            if (elem.Element != null)
            {
                elem.Element.SetActive(switchValue);
            }

        }


        private void Start()
        {
            Switch(Application.platform);
        }



        [System.Serializable]
        private class GameObjectElement : ISwitchableElement<GameObject>
        {
            [SerializeField] private GameObject _gameObject = null;

            public override GameObject Element => _gameObject;
        }
    }
}
