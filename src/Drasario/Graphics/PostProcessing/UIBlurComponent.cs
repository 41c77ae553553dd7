using UnityEngine;

#if UNITY_EDITOR
using UnityEditor;
#endif

namespace Drasario.Graphics.PostProcessing
{
    [ExecuteInEditMode]
    public class UIBlurComponent : MonoBehaviour
    {
        private void OnEnable()
        {
            UIBlurManager.Register();
        }

        private void OnDisable()
        {
            UIBlurManager.Unregister();
        }
    }
}
