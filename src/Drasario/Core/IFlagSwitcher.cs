/*
 * Sets every element to a single on/off value that is true unless the current flag appears in
 * BlackListFlags, using the subclass's Equal to compare flags.
 */
using UnityEngine;

namespace Drasario.Core
{
    public abstract class IFlagSwitcher<T,F> : MonoBehaviour where T : new()
    {
        [SerializeField] protected F[] BlackListFlags;

        public void Switch(F currentFlag)
        {
            var isAllowed = true;
            int i;
            // The loop stops at the first match. With a blacklist of {A, B} and current flag B,
            // every element gets false; an empty blacklist gives true to all.
            for(i = 0; isAllowed && i < BlackListFlags.Length;i++)
            {
                if (Equal(BlackListFlags[i], currentFlag))
                {
                    isAllowed = false;
                }
            }

            var elements = GetArray();
            for(i = 0; i < elements.Length; i++)
            {
                SwitchElement(elements[i], isAllowed);
            }
        }
        protected abstract ISwitchableElement<T>[] GetArray();
        protected abstract bool Equal(F flag1, F flag2);
        protected abstract void SwitchElement(ISwitchableElement<T> switchableElement, bool switchValue);
    }
}
