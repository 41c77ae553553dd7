/*
 * Holds only three inspector-set fields, a show-all-branches flag, a screen rectangle and a font
 * size, and defines no behavior.
 */
using UnityEngine;
using Rewired;
using Drasario.Common;
using DG.Tweening;

namespace Drasario.Core.UI
{
    public class MenuContextManagerDebugShow : MonoBehaviour
    {
        [SerializeField]
        protected bool _showAllBranches;

        [SerializeField]
        protected Rect _uiSizes = new Rect(10, 75, 200, 25);

        [SerializeField]
        protected int _fontSize = 25;
    }
}
