/*
 * Scene manager that owns one mouse position handler and the serialized virtual mouse input, and
 * drives the handler every frame. Awake creates the handler. Start initialises the virtual mouse
 * first and then the handler. Update passes the virtual mouse to the handler, and OnDestroy
 * deletes both objects. Callers read the pointer position and the mouse-usage flag through this
 * manager.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.InputSystem;
using Drasario.Core.UI;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.Core.Boot;
using Drasario.CoreUI;

namespace Drasario.GCU3.Input
{
    public sealed class MouseInputPositionManager : IGenericManager<MouseInputPositionManager>
    {
        [SerializeField] private GCU3VirtualMouseInput _virtualMouseInput = null;
        public Vector2 MousePosition
        {
            get
            {
                // Screen centre is returned before Awake has run or after OnDestroy.
                if (_mouseInputPositionHandler == null)
                    return new Vector2(Screen.width / 2f, Screen.height / 2f);

                return _mouseInputPositionHandler.MousePosition;
            }
        }
        public GCU3VirtualMouseInput VirtualMouseInput => _virtualMouseInput;
        /// <summary>
        /// Null while no handler exists, which lets callers tell an unknown state apart from not
        /// using the mouse.
        /// </summary>
        public bool? IsUsingMouse => _mouseInputPositionHandler?.IsUsingMouse;

        IBaseMouseInputPositionHandler _mouseInputPositionHandler = null;

        protected override void OnDestroy()
        {
            if (_mouseInputPositionHandler != null)
            {
                _mouseInputPositionHandler.Delete();
                _mouseInputPositionHandler = null;
            }
            if (_virtualMouseInput != null)
                _virtualMouseInput.Delete();

            base.OnDestroy();
        }
        protected override void Awake()
        {
            base.Awake();
            _mouseInputPositionHandler = new DefaultMouseInputPositionHandler();
        }
        protected override void Start()
        {
            base.Start();
            // _virtualMouseInput has to be assigned in the inspector, because it is dereferenced
            // here without a null check.
            _virtualMouseInput.Initialize();
            if (_mouseInputPositionHandler != null)
                _mouseInputPositionHandler.Initialize();
        }
        private void Update()
        {
            if (_mouseInputPositionHandler != null)
                _mouseInputPositionHandler.Update(_virtualMouseInput);
        }
    }
}
