/*
 * Base component that offers a static delete-callback slot shared by all instances, plus virtual
 * hooks that subclasses may override.
 */
using System.Threading.Tasks;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Events;

namespace Drasario.TrackCommon
{
    public class DestroyableBehaviour : MonoBehaviour
    {
        public delegate void DeleteDelegate(List<GameObject> selection);

        public static DeleteDelegate OnDeleteDelegate;



        public static bool DeleteObjects(GameObject[] gameObjects)
        {
            return false;
        }

        public virtual bool RevertNotDestroyable()
        {
            return true;
        }

        public virtual async void OnDestroy()
        {
            // Yields once, handing control back to the caller before the method completes.
            await Task.Yield();
        }
    }
}
