/*
 * Lets a subclass replace the target of a UI navigation step. TryOverrideMove reads the direction
 * from the axis event and dispatches to one of four abstract per-direction hooks. Each hook
 * returns whether it replaced the move and outputs the Selectable to go to instead.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.Core.Inputs
{
    //=====================================================================================
    public abstract class INavigationOverrider : MonoBehaviour
    {
        //-------------------------------------------------------------------------------------
        public bool TryOverrideMove(GameObject currentGameObject, AxisEventData axisEventData, out Selectable overriddenSelectable)
        {
            // Left, Up, Right and Down each map to their own hook; any other direction falls to
            // the default branch.
            switch (axisEventData.moveDir)
            {
                case MoveDirection.Left:
                    return OnMoveLeft(currentGameObject, axisEventData, out overriddenSelectable);
                case MoveDirection.Up:
                    return OnMoveUp(currentGameObject, axisEventData, out overriddenSelectable);
                case MoveDirection.Right:
                    return OnMoveRight(currentGameObject, axisEventData, out overriddenSelectable);
                case MoveDirection.Down:
                    return OnMoveDown(currentGameObject, axisEventData, out overriddenSelectable);
                // For any other direction, such as MoveDirection.None, nothing is overridden: the
                // out value is null and the result is false.
                default:
                    overriddenSelectable = null;
                    return false;
            }
        }

        //-------------------------------------------------------------------------------------
        protected abstract bool OnMoveUp(GameObject currentGameObject, AxisEventData axisEventData, out Selectable overriddenSelectable);
        /// <summary>
        /// Implementations must assign overriddenSelectable on every path, since it is an out
        /// parameter. The returned bool tells the caller whether to use it.
        /// </summary>
        protected abstract bool OnMoveDown(GameObject currentGameObject, AxisEventData axisEventData, out Selectable overriddenSelectable);
        protected abstract bool OnMoveLeft(GameObject currentGameObject, AxisEventData axisEventData, out Selectable overriddenSelectable);
        protected abstract bool OnMoveRight(GameObject currentGameObject, AxisEventData axisEventData, out Selectable overriddenSelectable);
    }
}
