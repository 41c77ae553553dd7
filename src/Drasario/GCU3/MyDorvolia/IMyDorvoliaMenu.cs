/*
 * Gives the account menus one shared pattern. Each context flavour sets which UI actions it
 * answers, and a cancel on a context raises CancelRequest on its menu and then hides it. The
 * generic menu base handles the continue button: a click disables it, awaits the subclass's
 * TryContinue, re-enables it and raises ContinueRequest only when the result is true. The outer
 * code subscribes to ContinueRequest and CancelRequest to drive the flow.
 */
using Drasario.Core.UI;
using Drasario.GCU3.UI;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.MyDorvolia
{
    public abstract class IMyDorvoliaMenuContext : MenuContext
    {
        /// <summary>
        /// Every context answers submit and back. IsUsingBack starts true, and the email,
        /// link-account, logged-in and verify-email contexts switch it off in their constructors.
        /// </summary>
        public IMyDorvoliaMenuContext(BaseUIHandler handler, MenuContext ownerContext = null) : base(handler, ownerContext, ActionFlags.UseSubmit | ActionFlags.UseBack)
        {
            IsUsingMenu = false;
            IsUsingBack = true;
        }

        protected override void _OnCancel(BaseEventData eventData)
        {
            // The menu callbacks run only when the handler implements the non-generic
            // IMyDorvoliaMenu interface. Otherwise only the base cancel handling runs.
            var uiInterface = Handler as IMyDorvoliaMenu;
            if (uiInterface != null)
            {
                // CancelRequest listeners run before the menu is hidden and before the base cancel
                // handling.
                uiInterface.OnCancel();
                uiInterface.Hide();
            }
            
            base._OnCancel(eventData);
        }
    }

    public sealed class MyDorvoliaEmailMenuContext : IMyDorvoliaMenuContext
    {
        public MyDorvoliaEmailMenuContext(MyDorvoliaEmailMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext)
        {
            IsUsingBack = false;
        }
    }

    public sealed class MyDorvoliaExistingAccountMenuContext : IMyDorvoliaMenuContext
    {
        public MyDorvoliaExistingAccountMenuContext(MyDorvoliaExistingAccountMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext)
        {
        }
    }

    public sealed class MyDorvoliaLinkAccountMenuContext : IMyDorvoliaMenuContext
    {
        public MyDorvoliaLinkAccountMenuContext(MyDorvoliaLinkAccountMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext)
        {
            IsUsingBack = false;
        }
    }

    public sealed class MyDorvoliaLoggedInMenuContext : IMyDorvoliaMenuContext
    {
        public MyDorvoliaLoggedInMenuContext(MyDorvoliaLoggedInMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext)
        {
            IsUsingBack = false;
        }
    }

    public sealed class MyDorvoliaNewAccountDateOfBirthMenuContext : IMyDorvoliaMenuContext
    {
        public MyDorvoliaNewAccountDateOfBirthMenuContext(MyDorvoliaNewAccountDateOfBirthMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext)
        {
        }
    }

    public sealed class MyDorvoliaNewAccountPasswordMenuContext : IMyDorvoliaMenuContext
    {
        public MyDorvoliaNewAccountPasswordMenuContext(MyDorvoliaNewAccountPasswordMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext)
        {
        }
    }

    public sealed class MyDorvoliaNewAccountUsernameMenuContext : IMyDorvoliaMenuContext
    {
        public MyDorvoliaNewAccountUsernameMenuContext(MyDorvoliaNewAccountUsernameMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext)
        {
        }
    }

    public sealed class MyDorvoliaPasswordRecoveryConfirmationMenuContext : IMyDorvoliaMenuContext
    {
        public MyDorvoliaPasswordRecoveryConfirmationMenuContext(MyDorvoliaPasswordRecoveryConfirmationMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext)
        {
        }
    }

    public sealed class MyDorvoliaPasswordRecoveryMenuContext : IMyDorvoliaMenuContext
    {
        public MyDorvoliaPasswordRecoveryMenuContext(MyDorvoliaPasswordRecoveryMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext)
        {
        }
    }

    public sealed class MyDorvoliaTermsAndConditionMenuContext : IMyDorvoliaMenuContext
    {
        public MyDorvoliaTermsAndConditionMenuContext(MyDorvoliaTermsAndConditionMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext)
        {
        }
    }

    public sealed class MyDorvoliaVerifyEmailMenuContext : IMyDorvoliaMenuContext
    {
        public MyDorvoliaVerifyEmailMenuContext(MyDorvoliaVerifyEmailMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext)
        {
            IsUsingBack = false;
        }
    }

    public abstract class IMyDorvoliaMenu<t_menuContext> : IEdgeBarsMenu<t_menuContext>, IMyDorvoliaMenu where t_menuContext : MenuContext
    {
        [SerializeField]
        private Button _continueButton;
        [SerializeField]
        private ButtonUIHandler _continueButtonUIHandler;

        private System.Action _continueRequestEvent;
        private System.Action _cancelRequestEvent;

        public event System.Action ContinueRequest
        {
            add
            {
                // Removing before adding means a handler added twice is held once, so it runs once
                // per raise. Removing a handler that isn't subscribed does nothing.
                _continueRequestEvent -= value;
                _continueRequestEvent += value;
            }
            remove
            {
                _continueRequestEvent -= value;
            }
        }

        public event System.Action CancelRequest
        {
            add
            {
                _cancelRequestEvent -= value;
                _cancelRequestEvent += value;
            }
            remove
            {
                _cancelRequestEvent -= value;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            // The continue button must be assigned, because Awake uses it without a null check.
            _continueButton.onClick.AddListener(OnContinueButtonClicked);
        }

        protected override void OnDestroy()
        {
            // Unity's overloaded null check also catches a button that was destroyed earlier in
            // the same teardown.
            if (_continueButton != null)
            {
                _continueButton.onClick.RemoveListener(OnContinueButtonClicked);
            }
            base.OnDestroy();
        }

        public void OnCancel()
        {
            _cancelRequestEvent?.Invoke();
        }

        protected void SetDisableContinueButton(bool isDisabled)
        {
            _continueButtonUIHandler.SetDisabled(isDisabled);
        }

        protected async void OnContinueButtonClicked()
        {
            // Detaching the listener and disabling the button while TryContinue is awaited stops a
            // second click from starting a parallel attempt.
            _continueButton.onClick.RemoveListener(OnContinueButtonClicked);
            SetDisableContinueButton(true);

            bool continueStatus = await TryContinue();

            // Both are restored whatever the result, so the button is enabled again even after a
            // false result. Only a true result raises ContinueRequest.
            SetDisableContinueButton(false);
            _continueButton.onClick.AddListener(OnContinueButtonClicked);

            if (continueStatus)
            {
                RequestContinue();
            }
        }

        protected void RequestContinue()
        {
            _continueRequestEvent?.Invoke();
        }

        /// <summary>
        /// Subclasses validate input here and may call services. Returning false keeps the user on
        /// the menu and raises no continue event.
        /// </summary>
        protected abstract Task<bool> TryContinue();
    }
}
