using System.Threading.Tasks;
using UnityEngine;

#if UNITY_EDITOR
using UnityEditor;
#endif

namespace Drasario.RoadGraph
{
    public class RoadGraphHelper
    {
        public static Bounds InvalidBounds { get { return new Bounds(Vector3.zero, Vector3.one * float.MinValue); } }
        public static bool InGameEditor { get { return false;} }

        public static void FocusSphere(Vector3 position, float size, bool instant)
        {
#if UNITY_EDITOR
            if (Application.isPlaying)
            {
                if (SceneView.sceneViews.Count > 0)
                {
                    SceneView view = (SceneView)SceneView.sceneViews[0];

                    if (view != null)
                    {
                        if(instant)
                        {
                            view.LookAtDirect(position, Quaternion.Euler(30f, 45f, 0f), size);
                        }
                        else
                        {
                            view.LookAt(position, Quaternion.Euler(30f, 45f, 0f), size);
                        }
                    }
                }
            }
#endif
        }

        public static async void FocusSphere(Vector3 position, Quaternion rotation, float size, bool instant)
        {
            if (InGameEditor && Application.isPlaying && Camera.main != null)
            {
                await LookAtCoroutine(position, rotation, size);
            }
        }

        private static async Task LookAtCoroutine(Vector3 viewPosition, Quaternion viewRotation, float size)
        {
            var v3t = Camera.main.transform;
            Vector3 startPosition = v3t.position;
            Quaternion startRotation = v3t.rotation;
            float distance = Vector3.Distance(viewPosition, startPosition); // 그 차이
            // 이동 속도 
            int iterationCount = (int)Mathf.Max(10f, distance * 0.01f / Time.deltaTime); 

            for (int i = 0; i < iterationCount; i++)
            {
                float t = (float)i / (iterationCount - 1);
                v3t.position = Vector3.Lerp(startPosition, viewPosition, t);
                v3t.rotation = Quaternion.Lerp(startRotation, viewRotation, t);
                await Task.Yield();
            }

        }



    }
}
