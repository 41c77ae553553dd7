/*
 * Each frame, releasing Escape or Return is forwarded to the most recent menu context as an escape
 * or submit event built around the current EventSystem. The context's Handler receives it when one
 * is set; otherwise the context handles it itself. Nothing happens when there is no
 * MenuContextManager instance or no context.
 */
using Drasario.Core.UI;
using UnityEngine;

namespace Drasario.Core.Inputs
{
    //=====================================================================================
    public class AndroidEventsManager : MonoBehaviour
    {
        //-------------------------------------------------------------------------------------
        private void Update()
        {
            // Read once per frame; with no manager neither key is checked.
            MenuContextManager menuContextManager = MenuContextManager.Instance;
            if (menuContextManager != null)
            {
                //ESCAPE
                if (Input.GetKeyUp(KeyCode.Escape))
                {
                    // Only the last context reacts, so a nested menu consumes the key before the
                    // menus beneath it.
                    MenuContext menuContext = menuContextManager.GetLastContext();
                    if (menuContext != null)
                    {
                        if (menuContext.Handler != null)
                        {
                            menuContext.Handler.OnEscape(new UnityEngine.EventSystems.BaseEventData(UnityEngine.EventSystems.EventSystem.current));
                        }else
                            menuContext.OnEscape(new UnityEngine.EventSystems.BaseEventData(UnityEngine.EventSystems.EventSystem.current));
                    }
                }
                //VALIDATE
                else if (Input.GetKeyUp(KeyCode.Return))
                {
                    // This is an else branch, so when Escape and Return are both released in the
                    // same frame, only the escape is dispatched.
                    MenuContext menuContext = menuContextManager.GetLastContext();
                    if (menuContext != null)
                    {
                        if (menuContext.Handler != null)
                        {
                            menuContext.Handler.OnSubmit(new UnityEngine.EventSystems.BaseEventData(UnityEngine.EventSystems.EventSystem.current));
                        }else
                            menuContext.OnSubmit(new UnityEngine.EventSystems.BaseEventData(UnityEngine.EventSystems.EventSystem.current));
                    }
                }
            }
        }
    }
}
