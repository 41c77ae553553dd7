using UnityEngine;
using System.Collections.Generic;
#if UNITY_EDITOR
using UnityEditor;
#endif

namespace Drasario.Graphics.PostProcessing
{
    [ExecuteInEditMode]
    public class OutlineSample : MonoBehaviour
    {
        public bool RandomizeColor = false;

        public List<GameObject> objectToOutline = new List<GameObject>();

        void OnEnable()
        {
            for (int i = 0; i < objectToOutline.Count; i++)
            {
                OutlineManager.AddGameObject(objectToOutline[i], Random.ColorHSV(0f, 1f, 1f, 1f, 1f, 1f));
            }
        }

        //The renderers in the list are removed. The outline will not be processed anymore
        void OnDisable()
        {
            for (int i = 0; i < objectToOutline.Count; i++)
            {
                OutlineManager.Remove(objectToOutline[i]);
            }
        }

        //Call everyframe might not be optimized.. but works for this showcase
        void Update()
        {
            if (RandomizeColor)
            {
                for (int i = 0; i < objectToOutline.Count; i++)
                {
                    OutlineManager.SetColor(objectToOutline[i], Random.ColorHSV(0f, 1f, 1f, 1f, 1f, 1f));
                }
                RandomizeColor = false;
            }
        }
    }
}
