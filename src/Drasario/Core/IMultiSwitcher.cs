/*
 * Switch(name) scans the elements in index order and passes the first one whose Name equals the
 * argument to SwitchToElement, so with duplicate names the earlier entry wins. The match is an
 * exact, case-sensitive string comparison. With no match, it logs an error and calls
 * SwitchToElement(null), and the subclass decides what that means.
 */
using UnityEngine;
using Drasario.Common;

namespace Drasario.Core
{
    public abstract class IMultiSwitcher<T> : MonoBehaviour
    {
        public void Switch(string name)
        {
            for (int i = 0, count = ElementsCount(); i < count; i++)
            {
                ISwitchableElement<T> elem = GetElementAtIndex(i);
                if (elem.Name == name)
                {
                    SwitchToElement(elem);
                    return;
                }
            }

            Drasario.Common.Logger.LogError(GetType().Name.ToString(), "Switch : Can't find corresponding name " + name);
            SwitchToElement(null);
        }

        protected abstract ISwitchableElement<T> GetElementAtIndex(int index);
        protected abstract int ElementsCount();
        protected abstract void SwitchToElement(ISwitchableElement<T> switchableElement);
    }
}
