/*
 * Play-time versions of the editor helpers the track network code calls. Progress bars, dirty
 * marking, undo recording and tool hiding do nothing, while adding a component and destroying an
 * object go straight to the engine with no undo records. Selection is a single static GameObject,
 * honoured only while playing with the in-game editor active; otherwise the selection queries
 * report nothing selected. Encapsulate grows bounds by a mesh's transformed vertices, normally
 * starting from InvalidBounds.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Collections;
using Drasario.RoadGraph;
using Drasario.Common;
using Drasario.TrackCommon;
using System.Collections;
using System.Collections.Generic;

namespace Drasario.TrackNetwork
{
    public static class TrackTools
    {
        public static Bounds InvalidBounds
        {
            // Negative extents let the first Encapsulate call replace these bounds entirely.
            get { return new Bounds(Vector3.zero, Vector3.one * float.MinValue); }
        }

        public static bool EditorMode
        {
            // True in the editor when not playing, and in play mode when the in-game editor is
            // active.
            get { return !Application.isPlaying || RoadGraphHelper.InGameEditor; }
        }

        public static bool IsPlaying
        {
            get { return Application.isPlaying; }
        }

        /// <summary>
        /// The progress, dirty and undo calls below do nothing when playing at runtime, apart from
        /// the add and destroy operations that are still needed.
        /// </summary>
        public static void DisplayProgressBar(string title, string info, float progress)
        {
        }

        public static void ClearProgressBar()
        {
        }

        /// <summary>
        /// Each of the first vertexCount vertices is moved into the matrix's space before being
        /// added. A mesh with no vertices leaves the bounds unchanged, so a start from
        /// InvalidBounds stays invalid.
        /// </summary>
        public static void Encapsulate(ref Bounds bounds, Matrix4x4 matrix, MeshData mesh)
        {
            NativeArray<Vector3> vertices = mesh.vertices;

            for (int i = 0; i < mesh.vertexCount; i++)
                bounds.Encapsulate(matrix.MultiplyPoint(vertices[i]));
        }

        /// <summary>
        /// Extension method that hands the object to TrackPlugin.Proxy and returns its result.
        /// </summary>
        public static GameObject GetCompiledObject(this GameObject gameObject)
        {
            return TrackPlugin.Proxy.GetCompiledObject(gameObject);
        }

        /// <summary>
        /// The single selected object, set by SelectGameObject and AddToSelection, and read only
        /// while the in-game editor is active in play mode.
        /// </summary>
        static GameObject _selection;

        public static void SetDirty(Object target)
        {
        }

        public static void SetDirtyNextFrame(Object target)
        {
        }

        /// <summary>
        /// Waits frame by frame until a GameObject target's scene is loaded, then one frame more;
        /// other targets wait one frame only.
        /// </summary>
        static IEnumerator SetDirtyCoroutine(Object target)
        {
            GameObject gameObject = target as GameObject;
            if (gameObject != null)
            {
                Scene scene = gameObject.scene;
                while (!gameObject.scene.isLoaded)
                    yield return null;
            }
            yield return null;
        }
        
        public static void UndoRecordObject(Object objectToUndo, string name)
        {

        }
       
        public static void UndoCreatedObject(GameObject gameObject, string name)
        {
        }

        /// <summary>
        /// Adds the component directly; no undo entry is recorded.
        /// </summary>
        public static T UndoAddComponent<T>(GameObject gameObject) where T : UnityEngine.Component
        {
            return gameObject.AddComponent<T>();
        }

        /// <summary>
        /// Destroys the object at once, with nothing recorded to undo it.
        /// </summary>
        public static void UndoDestroyObjectImmediate(Object objectToUndo)
        {
            Object.DestroyImmediate(objectToUndo);
        }

        /// <summary>
        /// At most one object is tracked; adding to the selection replaces it, the same as
        /// SelectGameObject.
        /// </summary>
        public static void SelectGameObject(GameObject target)
        {
            // Outside play mode with the in-game editor, the call leaves the selection untouched.
            if (RoadGraphHelper.InGameEditor && Application.isPlaying)
            {
                _selection = target;
            }
        }

        public static void AddToSelection(GameObject target)
        {
            if (RoadGraphHelper.InGameEditor && Application.isPlaying)
            {
                _selection = target;
            }
        }

        public static GameObject ActiveGameObject
        {
            // Returns null outside the in-game editor in play mode; the setter ignores its value.
            get
            {
                if (RoadGraphHelper.InGameEditor && Application.isPlaying)
                    return _selection;
                return null;
            }
            set
            {

            }
        }

        public static GameObject[] SelectedGameObjects
        {
            // Returns a new array on each call, holding zero or one object.
            get
            {
                if (RoadGraphHelper.InGameEditor && Application.isPlaying)
                {
                    // This is empty when nothing is selected.
                    if (_selection == null)
                        return new GameObject[] { };
                    return new GameObject[] { _selection };
                }
                return new GameObject[] { };
            }
            set
            {
                Debug.Log("Not implemented");
            }
        }

        /// <summary>
        /// A null target counts as selected when nothing is selected, as both sides are then null.
        /// </summary>
        public static bool IsSelected(GameObject target)
        {
            return RoadGraphHelper.InGameEditor && Application.isPlaying && _selection == target;
        }

        /// <summary>
        /// Builds a new list on each call from the BlockComponent of each selected object. Objects
        /// without one are skipped, so the list is empty when nothing is selected.
        /// </summary>
        public static List<Block> SelectedBlocks
        {
            get
            {
                List<Block> list = new List<Block>();
                foreach (var go in TrackTools.SelectedGameObjects)
                {
                    var b = go.GetComponent<BlockComponent>();
                    if (b != null)
                        list.Add(b.Block);
                }
                return list;
            }
        }

        public static void Undo()
        {
        }

        public static bool ToolsHidden
        {
            // Always false; the setter ignores its value.
            get { return false; }
            set { }
        }
    }
}
