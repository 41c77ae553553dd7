/*
 * Base component for popups whose Show polls once per Task.Yield until OnAccept, OnCancel or
 * OnClose sets a result, with no timeout. A cancelled token is turned into a Cancel result through
 * OnCancel, so subclass overrides of it run as well.
 */
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.CoreUI.Popup
{
    public abstract class IPopup : MonoBehaviour
    {
        private PopupResult _result = PopupResult.None;

        public virtual void Init(IPopupParameters parameters = null)
        {
            // Show loops only while the result is None, so a result left from an earlier showing
            // would end it at once.
            _result = PopupResult.None;
        }

        public virtual async Task<PopupResult> Show(CancellationToken cancellationToken)
        {
            while (_result == PopupResult.None)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // Calling the virtual OnCancel rather than setting the field lets subclasses
                    // such as ContextualizedPopup clean up on token cancellation too.
                    OnCancel();
                }
                await Task.Yield();
            }

            return _result;
        }

        public virtual void OnAccept()
        {
            _result = PopupResult.Accept;
        }

        public virtual void OnCancel()
        {
            _result = PopupResult.Cancel;
        }

        public virtual void OnClose()
        {
            _result = PopupResult.Close;
        }

        public virtual void Dispose()
        {
            Destroy(gameObject);
        }
    }
}
