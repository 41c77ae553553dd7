/*
 * A scroll list item that can show one of two top separators, a normal one or a tall one. It
 * reports whichever separator is active as the rect to use for visibility checks, and otherwise
 * falls back to the base item's rect.
 */
using Drasario.Common;
using Drasario.Core.UI;
using Drasario.CoreUI;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public class GCU3ScrollRectItem : ScrollRectItem
    {
        #region Serialized data

        [SerializeField]
        private RectTransform _topSeparatorVisibilityRect;
        
        [SerializeField]
        private RectTransform _tallTopSeparatorVisibilityRect;

        #endregion

        #region Public methods

        /// <summary>
        /// The tall separator is checked first; activeInHierarchy is also false when a parent is
        /// inactive, so a separator under a hidden parent is skipped.
        /// </summary>
        public override RectTransform GetVisibilityRectTransform() 
        {
            if (_tallTopSeparatorVisibilityRect != null && _tallTopSeparatorVisibilityRect.gameObject
                    .activeInHierarchy)
            {
                return _tallTopSeparatorVisibilityRect;
            }

            if (_topSeparatorVisibilityRect != null && _topSeparatorVisibilityRect.gameObject.activeInHierarchy)
            {
                return _topSeparatorVisibilityRect;
            }

            return base.GetVisibilityRectTransform();
        }

        /// <summary>
        /// At most one separator ends up active: enable true with isTall true shows only the tall
        /// one, isTall false shows only the normal one, and enable false hides both.
        /// </summary>
        public void EnableTopSeparatorVisibilityRect(in bool enable, bool isTall)
        {
            if (_topSeparatorVisibilityRect != null)
            {
                _topSeparatorVisibilityRect.gameObject.SetActive(enable && (!isTall));
            }
            
            if (_tallTopSeparatorVisibilityRect != null)
            {
                _tallTopSeparatorVisibilityRect.gameObject.SetActive(enable && isTall);
            }
        }
        
        #endregion
    }
}
