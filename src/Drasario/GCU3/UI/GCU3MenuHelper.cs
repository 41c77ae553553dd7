/*
 * Static menu helpers: one decides from the type of the newly focused menu context whether the
 * current UI may be disabled when it loses focus. The other asks Unity to quit the application,
 * and logs any exception before rethrowing it.
 */
using System;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.UI;
using Drasario.GCU3.UI;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public static class GCU3MenuHelper
    {
        public static bool AllowDisableUIOnLostFocus(in MenuContextFocusInfos focusInfos)
        {
            // Allow disabling if we did not lose focus on a GCU3's... waiter
            Type focusType = focusInfos?.FocusedContext?.GetType();
            // Disabling is allowed when the focus info is null or the focused context is null,
            // because that means nothing took focus.
            if (focusType == null)
            {
                // No focus

                return true;
            }

            if (typeof(CoreUI.WaiterMenuContext).IsAssignableFrom(focusType))
            {
                // Waiter

                return false;
            }

            return !typeof(IKeepPreviousMenuVisible).IsAssignableFrom(focusType);
        }

        public static void QuitGame()
        {
            bool isPlayMode = Application.isPlaying;
            try
            {
                // Closing the application
                Application.Quit();
            }
            catch (Exception exception)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(exception.TrimExcessStack());
                throw;
            }
        }
    }
}
