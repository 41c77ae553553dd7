/*
 * A contextualized menu that raises continue and cancel events and has an OnCancel entry point.
 */
using System;
using Drasario.Core.UI;

namespace Drasario.GCU3.MyDorvolia
{
    public interface IMyDorvoliaMenu : IContextualizedMenu
    {
        event Action ContinueRequest;
        event Action CancelRequest;
        void OnCancel();
    }
}
