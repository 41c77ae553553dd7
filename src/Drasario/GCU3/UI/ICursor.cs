/*
 * Abstract MonoBehaviour base for a cursor. It exposes selection ray radii, an enabled flag and a
 * screen position, takes visibility requests tagged with a requester, and declares events for
 * selection updates and activation changes.
 */
using System;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public abstract class ICursor : MonoBehaviour
    {
        public abstract float SelectionRayRadius { get; }
        public abstract float SelectionRayRadiusBigger { get; }
        public abstract float SelectionRayRadiusCamFar { get; }
        public abstract float SelectionRayRadiusBiggerCamFar { get; }
        public abstract bool IsEnabled { get; }

        public abstract event Action MustUpdateSelection;
        public abstract event Action<bool> ActivationChange;

        public abstract Vector2 GetCursorScreenPosition();

        public abstract void SetVisible(bool visible, object requester);

        public abstract void UpdateSelection();
    }
}
