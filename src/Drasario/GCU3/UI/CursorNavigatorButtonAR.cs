/*
 * Makes a world-space button for a cursor navigator that exposes hover, hover exit, selection and
 * click as inspector UnityEvents and keeps itself turned toward a target with a LookAtConstraint.
 * At Start it aims at the CameraManager's main camera, at once if the manager already exists or
 * else when it reports being loaded. Subclasses override the virtual input methods and call base
 * so the events still fire.
 */
using Drasario.Core.Game;
using Drasario.Game.Camera;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Events;
using UnityEngine.Scripting;

namespace Drasario.GCU3.UI 
{
    using Common;
    [RequireComponent(typeof(Collider))]
    public class CursorNavigatorButtonAR : MonoBehaviour, ICursorNavigatorSelectable
    {
        [SerializeField]
        private LookAtConstraint _lookAtConstraint = default;

        [Header("Events")]
        [SerializeField, Tooltip("Invoked when the cursor hover this object.")]
        private UnityEvent _onHoveredEvent = default;
        
        [SerializeField, Tooltip("Invoked when the cursor exits this object.")]
        private UnityEvent _onHoverExitedEvent = default;
        
        [SerializeField, Tooltip("Invoked when the user select with this object with the cursor.")]
        private UnityEvent _onSelectedEvent = default;
        
        [SerializeField, Tooltip("Invoked when the user interact with this object.")]
        private UnityEvent _onClickedEvent = default;
        
        public UnityEvent Hovered => _onHoveredEvent;
        public UnityEvent Selected => _onSelectedEvent;
        public UnityEvent Clicked => _onClickedEvent;

        private void Start()
        {
            if (BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.HasInstance)
                OnCameraManagerLoaded(BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.Instance);
            else
                IGenericManager<CameraManager>.ManagerLoaded += OnCameraManagerLoaded;
        }

        private void CleanLookAtSources()
        {
            int numberOfSources = _lookAtConstraint.sourceCount;
            // Removing from the last index down keeps the remaining indices valid while the list
            // shrinks.
            for (int i = numberOfSources - 1; i >= 0; --i)
            {
                _lookAtConstraint.RemoveSource(i);
            }

        }

        /// <summary>
        /// Preserve keeps these methods from being removed by managed code stripping.
        /// </summary>
        [Preserve]
        public virtual void HoverEnter()
        {
            _onHoveredEvent?.Invoke();
        }

        [Preserve]
        public virtual void HoverExit()
        {
            _onHoverExitedEvent?.Invoke();
        }

        [Preserve]
        public virtual void Select()
        {
            _onSelectedEvent?.Invoke();
        }

        [Preserve]
        public virtual void Click()
        {
            _onClickedEvent?.Invoke();
        }

        /// <summary>
        /// Replaces every existing source with one full-weight source, so the object looks only at
        /// the given transform; with no constraint assigned it logs an error and changes nothing.
        /// </summary>
        public void FaceTransform(Transform transform)
        {
            if (_lookAtConstraint == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>($"{GetType().Name}", $"No lookAtConstraint set in {gameObject} cursor navigator button AR.", gameObject);
                return;
            }
            
            CleanLookAtSources();

            ConstraintSource constraintSource = new ConstraintSource()
            {
                sourceTransform = transform,
                weight = 1
            };
            _lookAtConstraint.AddSource(constraintSource);
        }

        private void OnCameraManagerLoaded(CameraManager manager)
        {
            // Unsubscribing first makes this run once, whether reached from Start or from the load
            // event.
            IGenericManager<CameraManager>.ManagerLoaded -= OnCameraManagerLoaded;
            // Without a constraint there is nothing to aim, so the camera is not looked up.
            if (_lookAtConstraint != null)
                FaceTransform(manager.GetMainFrame().Camera.transform);
        }
    }
}
