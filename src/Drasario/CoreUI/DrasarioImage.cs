/*
 * Image whose alpha can be set alone, keeping the red, green and blue of its color.
 */
using UnityEngine.UI;
using UnityEngine;

namespace Drasario.CoreUI
{
    [AddComponentMenu("UI/Image")]
    public class DrasarioImage : Image , IDrasarioControl
    {
        public void SetAlpha( float alpha )
        {
            Color c = this.color;
            c.a = alpha;
            this.color = c;
        }
    }
}
