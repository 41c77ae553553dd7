/*
 * A named entry for the switchers; IMultiSwitcher matches Name, and each subclass supplies the
 * Element.
 */
using UnityEngine;

namespace Drasario.Core
{
    [System.Serializable]
    public abstract class ISwitchableElement<T>
    {
        [SerializeField] public string _name = string.Empty;
        public string Name => _name;
        public abstract T Element { get; }
    }
}
