/*
 * Lazily creates a hidden, unsaved GameObject whose Transform acts as a shared root. Root and
 * Update both recreate it whenever the cached Transform compares equal to null, which under
 * Unity's equality also covers an object that was destroyed.
 */
using System;
using UnityEngine;

namespace Drasario.Graphics
{
    public static class GraphicsGameObjectContainer
    {
        private static readonly string _GameObjectName = "GraphicsPools";
        private static Transform       _root           = null;

        public static Transform Root
        {
            get
            {
                if (_root == null)
                {
                    Create();
                }

                return _root;
            }
        }

        public static void Update()
        {
            if (_root == null)
            {
                Create();
            }
        }

        private static void Create()
        {
            const HideFlags hideFlags = HideFlags.HideAndDontSave;

            var container = GameObject.Find(_GameObjectName);
            // A leftover object is removed only when it carries exactly these hide flags, so an
            // ordinary scene object with the same name is left alone.
            if (container != null && container.hideFlags == hideFlags)
            {
                UnityEngine.Object.DestroyImmediate(container);
            }

            container = new GameObject(_GameObjectName);
            container.hideFlags = hideFlags;

            if (Application.isPlaying)
                UnityEngine.Object.DontDestroyOnLoad(container);

            _root = container.transform;
        }
    }
}
