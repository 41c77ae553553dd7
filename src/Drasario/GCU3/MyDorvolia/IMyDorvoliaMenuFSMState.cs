/*
 * Ties a state to the first menu of a given type in the machine's menu container and shows that
 * menu while the state is active. Initialize looks up the menu and listens for cancel for the
 * state's whole life. Entering shows the menu and starts listening for continue, and exiting stops
 * listening and hides it, so continue reaches OnContinueRequested only while the state is current.
 * Delete unhooks both events, and a cancel moves the machine back to the previous state given at
 * construction.
 */
namespace Drasario.GCU3.MyDorvolia
{
    using Drasario.Common;

    internal abstract class IMyDorvoliaMenuFSMState<t_myDorvoliaMenu> : IMyDorvoliaFSMState where t_myDorvoliaMenu : class, IMyDorvoliaMenu
    {
        #region Variables
        private t_myDorvoliaMenu _associatedMenu = default;
        /// <summary>
        /// INVALID, the default, makes OnMenuCancelled return at once, so cancel does nothing in
        /// this state.
        /// </summary>
        private MyDorvoliaStates _previousState = MyDorvoliaStates.INVALID;
        #endregion

        #region Properties
        protected t_myDorvoliaMenu AssociatedMenu => _associatedMenu;
        #endregion

        #region Constructor
        internal IMyDorvoliaMenuFSMState(MyDorvoliaFiniteStateMachine parentFsm, MyDorvoliaStates stateId, MyDorvoliaStates previousStateId = MyDorvoliaStates.INVALID) : base(parentFsm, stateId)
        {
            _previousState = previousStateId;
        }
        #endregion

        #region Functions
        public override void Delete()
        {
            if (_associatedMenu != null)
            {
                _associatedMenu.ContinueRequest -= OnContinueRequested;
                _associatedMenu.CancelRequest -= OnMenuCancelled;
                _associatedMenu = null;
            }
            base.Delete();
        }

        /// <summary>
        /// Must run before OnEnterState, because ShowMenu uses the menu found here without checking
        /// it. When no menu is found, the error is logged and no cancel handler is attached.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            bool isMenuLoaded = ParentFsm.MyDorvoliaMenusContainer.TryGetFirstMenuOfType(out _associatedMenu);
            if (!isMenuLoaded)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, "Couldn't find a menu of type " + typeof(t_myDorvoliaMenu).Name + " in the menu container MyDorvoliaMenusContainer.");
                return;
            }

            _associatedMenu.CancelRequest += OnMenuCancelled;
        }

        protected abstract void OnContinueRequested();

        private void OnMenuCancelled()
        {
            if (_previousState == MyDorvoliaStates.INVALID)
            {
                return;
            }

            bool isStateTransitionSucceeded = ParentFsm.TryTransitionToState(_previousState);
            if (!isStateTransitionSucceeded)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"Failed to transition from {this} FSM state to {_previousState} state.");
                return;
            }
        }

        public override void OnEnterState()
        {
            base.OnEnterState();

            ShowMenu();
        }

        /// <summary>
        /// The menu is hidden and its continue handler detached before the base exit logic runs; on
        /// enter, the base logic runs first and the menu is shown after.
        /// </summary>
        public override void OnExitState()
        {
            HideMenu();

            base.OnExitState();
        }

        private void ShowMenu()
        {
            _associatedMenu.Show();
            _associatedMenu.ContinueRequest += OnContinueRequested;
        }

        private void HideMenu()
        {
            _associatedMenu.ContinueRequest -= OnContinueRequested;
            _associatedMenu.Hide();
        }
        #endregion
    }
}
