/*
 * Navigation overrides set per direction, each configured separately. Each of the four move hooks
 * hands off to its own data object. The data object's mode decides the result. It either returns
 * false so default navigation stays, or returns true with a replacement target. That target can be
 * one explicit Selectable or the first usable entry of an ordered list, and it may be null.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Inputs;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    /// <inheritdoc cref="INavigationOverrider" />
    [UseVisualElements]
    public class DetailledNavigationOverrider : INavigationOverrider
    {
        /// <summary>
        /// Each direction starts as a fresh data instance whose mode is the enum's zero value,
        /// Inherit, so a direction left unconfigured keeps default navigation.
        /// </summary>
        [SerializeField]
        private DetailledNavigationOverriderData _overrideUp = new DetailledNavigationOverriderData();
        [SerializeField]
        private DetailledNavigationOverriderData _overrideDown = new DetailledNavigationOverriderData();
        [SerializeField]
        private DetailledNavigationOverriderData _overrideLeft = new DetailledNavigationOverriderData();
        [SerializeField]
        private DetailledNavigationOverriderData _overrideRight = new DetailledNavigationOverriderData();


        #region INavigationOverrider overriden methods

        /// <inheritdoc cref="INavigationOverrider.OnMoveUp" />
        protected override bool OnMoveUp(GameObject currentGameObject, AxisEventData axisEventData, out Selectable overriddenSelectable)
        {
            // The result comes straight from TryNavigate: false means no override, while true
            // means overriddenSelectable is the answer even when it is null.
            return _overrideUp.TryNavigate(currentGameObject, axisEventData, out overriddenSelectable);
        }

        /// <inheritdoc cref="INavigationOverrider.OnMoveDown" />
        protected override bool OnMoveDown(GameObject currentGameObject, AxisEventData axisEventData, out Selectable overriddenSelectable)
        {
            // Same contract as the up direction, using the down-specific settings.
            return _overrideDown.TryNavigate(currentGameObject, axisEventData, out overriddenSelectable);
        }

        /// <inheritdoc cref="INavigationOverrider.OnMoveLeft" />
        protected override bool OnMoveLeft(GameObject currentGameObject, AxisEventData axisEventData, out Selectable overriddenSelectable)
        {
            // Same contract, using the left-specific settings.
            return _overrideLeft.TryNavigate(currentGameObject, axisEventData, out overriddenSelectable);
        }

        /// <inheritdoc cref="INavigationOverrider.OnMoveRight" />
        protected override bool OnMoveRight(GameObject currentGameObject, AxisEventData axisEventData, out Selectable overriddenSelectable)
        {
            // Same contract, using the right-specific settings.
            return _overrideRight.TryNavigate(currentGameObject, axisEventData, out overriddenSelectable);
        }

        #endregion
    }

    /// <summary>
    /// Serializable class used to compute new navigation selectable in a <see cref="DetailledNavigationOverrider"/>.
    /// </summary>
    [Serializable]
    public class DetailledNavigationOverriderData
    {
        /// <summary>
        /// Enum for overriding mods.
        /// </summary>
        public enum NagivationMode
        {
            /// <summary>
            /// Keeps the default navigation.
            /// </summary>
            Inherit = 0,

            /// <summary>
            /// Will use _selectable as explicit Selectable but may return null.
            /// </summary>
            Selectable,

            /// <summary>
            /// Will iterate over _selectableList to find first selectable.
            /// May return null if no navigable selectable was found.
            /// </summary>
            FirstNavigableSelectable
        }

        /// <summary>
        /// Picks the branch TryNavigate takes; Inherit is the default because it is value 0.
        /// </summary>
        [SerializeField]
        private NagivationMode _navigationMode;

        /// <summary>
        /// Read only in Selectable mode.
        /// </summary>
        [SerializeField]
        private Selectable _selectable;

        /// <summary>
        /// Read only in FirstNavigableSelectable mode, where list order sets priority.
        /// </summary>
        [SerializeField]
        private List<Selectable> _selectablesList = new List<Selectable>();


        /// <summary>
        /// Tries to navigate from current game object to overriden selectable depending on _navigationMode.
        /// </summary>
        public bool TryNavigate(GameObject currentGameObject, AxisEventData axisEventData, out Selectable overriddenSelectable)
        {
            switch (_navigationMode)
            {
                // An undefined enum value, such as an integer cast, logs an error and still counts
                // as overridden with a null target instead of falling back to default navigation.
                default:
                    IDrasarioLogger.LogError<CoreTags>(GetType().Name, $"Unknow NagivationMode {_navigationMode}");
                    overriddenSelectable = null;
                    return true;
                // This is the only branch that returns false and leaves the default navigation in
                // place.
                case NagivationMode.Inherit:
                    overriddenSelectable = null;
                    return false;
                case NagivationMode.Selectable:
                    {
                        // If the explicit target is missing, inactive or not interactable, the
                        // method still returns true with null, so default navigation is not used
                        // in its place.
                        if (IsTargetSelectableNavigable(_selectable))
                        {
                            overriddenSelectable = _selectable;
                            return true;
                        }
                        else
                        {
                            overriddenSelectable = null;
                            return true;
                        }
                    }
                case NagivationMode.FirstNavigableSelectable:
                    {
                        int firstIndexSelectable = 0;
                        int selectablesListCount = _selectablesList.Count;

                        // Example: for [null, disabled button, enabled active button], index 0
                        // fails the null check and index 1 fails interactable, so the button at
                        // index 2 is returned; an empty list skips the loop.
                        for (int index = firstIndexSelectable; index < selectablesListCount; ++index)
                        {
                            Selectable iterationSelectable = _selectablesList[index];

                            if (IsTargetSelectableNavigable(iterationSelectable))
                            {
                                overriddenSelectable = iterationSelectable;
                                return true;
                            }
                        }

                        // none selectable is interactable, return NULL
                        overriddenSelectable = null;
                        return true;
                    }
            }
        }

        private bool IsTargetSelectableNavigable(Selectable targetSelectable)
        {
            // Null is checked first so IsActive and interactable are never read on a missing
            // reference; IsActive is UIBehaviour's active-and-enabled test.
            return targetSelectable != null && targetSelectable.IsActive() && targetSelectable.interactable;
        }
    }
}
