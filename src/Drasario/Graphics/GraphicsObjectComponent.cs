/*
 * Base MonoBehaviour, active in edit mode too, that mirrors one serialized graphics-object struct
 * into the manager given as TManager through that manager's static methods. OnEnable stamps the
 * current local-to-world matrix into the struct, registers it and keeps the returned handle.
 * LateUpdate and CheckTransform push a fresh matrix whenever the transform's hasChanged flag is
 * set. ApplyModifications pushes edits made through Data, and OnDisable unregisters and resets the
 * handle.
 */
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics
{
    [ExecuteAlways]
    public abstract class
        GraphicsObjectComponent<TManager, TGraphicsObject, TGraphicsObjectComponent> : MonoBehaviour
        where TGraphicsObject : struct, IGraphicsObject<TGraphicsObject>
        where TManager : GraphicsObjectManager<TManager, TGraphicsObject, TGraphicsObjectComponent>, new()
        where TGraphicsObjectComponent : GraphicsObjectComponent<TManager, TGraphicsObject,
            TGraphicsObjectComponent>
    {
        [SerializeField] private TGraphicsObject _data   = new TGraphicsObject().Default;
        private                  int             _handle = GraphicsObjectHandle.Invalid;

        /// <summary>
        /// Returned by reference so callers edit the stored struct in place; the manager sees such
        /// edits only after ApplyModifications is called.
        /// </summary>
        public ref TGraphicsObject Data => ref _data;

        public int Handle => _handle;

        public virtual void ApplyModifications()
        {
            if (_handle != GraphicsObjectHandle.Invalid)
            {
                GraphicsObjectManager<TManager, TGraphicsObject, TGraphicsObjectComponent>.Modify(_handle, in _data);
            }
        }

        public void CheckTransform()
        {
            if (transform.hasChanged)
            {
                // Clearing the flag here means LateUpdate does not send the same change again
                // later in the frame.
                transform.hasChanged = false;
                _data.LocalToWorldMatrix = transform.localToWorldMatrix;

                if (_handle != GraphicsObjectHandle.Invalid)
                {
                    GraphicsObjectManager<TManager, TGraphicsObject, TGraphicsObjectComponent>.Transform(_handle,
                        in _data);
                }
            }
        }

        protected virtual void OnEnable()
        {
            _data.LocalToWorldMatrix = transform.localToWorldMatrix;
            _handle = GraphicsObjectManager<TManager, TGraphicsObject, TGraphicsObjectComponent>.Register(in _data);
            // Reset after registering, because the registered data already holds the current
            // matrix.
            transform.hasChanged = false;
        }

        private void OnDisable()
        {
            if (_handle != GraphicsObjectHandle.Invalid)
            {
                GraphicsObjectManager<TManager, TGraphicsObject, TGraphicsObjectComponent>.Unregister(_handle);
                _handle = GraphicsObjectHandle.Invalid;
            }
        }

        private void LateUpdate()
        {
            if (transform.hasChanged)
            {
                transform.hasChanged = false;
                _data.LocalToWorldMatrix = transform.localToWorldMatrix;

                GraphicsObjectManager<TManager, TGraphicsObject, TGraphicsObjectComponent>.Transform(_handle, in _data);
            }
        }
    }
}
