/*
 * Graphic that builds an empty mesh, so it draws nothing yet still takes raycasts over its
 * rectangle.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    [RequireComponent(typeof(CanvasRenderer))]
    public class GraphicHitBox : Graphic
    {
        //-------------------------------------------------------------------------------------------------
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }
    }
}
