/*
 * Turns a list of GameObjects on or off for a platform. On Start it passes the current platform to
 * the inherited Switch, and GetGCU3Platforms always returns PC. The overrides give the base class
 * the element array, plain == equality for platform flags, and the per-element action, which is
 * SetActive on the wrapped GameObject.
 */
using UnityEngine;

namespace Drasario.Core
{
    public class GCU3GameObjectPlatformSwitcher : IFlagSwitcher<GameObject, GCU3Platforms>
    {
        [System.Serializable]
        private class GameObjectElement : ISwitchableElement<GameObject>
        {
            [SerializeField] 
            private GameObject _gameObject; 
            
            public override GameObject Element => _gameObject;
        }
        
        [SerializeField] 
        private GameObjectElement[] _objectsToSwitch = new GameObjectElement[0];
        

        protected override ISwitchableElement<GameObject>[] GetArray()
        {
            return _objectsToSwitch;
        }

        protected override bool Equal(GCU3Platforms flag1, GCU3Platforms flag2)
        {
            return flag1 == flag2;
        }

        protected override void SwitchElement(ISwitchableElement<GameObject> switchableElement, bool switchValue)
        {
            var element = switchableElement as GameObjectElement;
            
            // An element with no GameObject assigned is skipped instead of being activated or
            // deactivated.
            if (element.Element != null)
                element.Element.SetActive(switchValue);
        }

        private void Start()
        {
            Switch(GetGCU3Platforms());
        }

        private GCU3Platforms GetGCU3Platforms()
        {
            return GCU3Platforms.PC;
        }
    }
}
