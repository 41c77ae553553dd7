/*
 * Destroys a Unity object with Destroy while the application is playing and with DestroyImmediate
 * otherwise; a null argument is ignored.
 */
using UnityEngine;

namespace Drasario.Common
{
    public static class GameObjectHelper
    {
        public static T DestroyUnityObject<T>(T obj) where T : UnityEngine.Object
        {
            if(obj != null)
            {
                if(Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(obj);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(obj);
                }
            }

            // The null return lets a caller write x = DestroyUnityObject(x) to drop its own
            // reference in the same step.
            return null;
        }
    }
}
