/*
 * Packs rectangles into a fixed-size area with a binary tree of guillotine splits. Add asks the
 * root Node to place a size; a free leaf larger than the request splits into two children and
 * recurses into the first, so each placement carves space from its parent's remainder. Atlas also
 * keeps the union of all placed rectangles.
 */
using UnityEngine;

namespace Drasario.RuntimeLightmaps
{
    public class Atlas
    {
        public struct Rect
        {
            public int x;
            public int y;
            public int width;
            public int height;

            public int xMin => x;
            public int yMin => y;
            public int xMax => x + width;
            public int yMax => y + height;

            /// <summary>
            /// Both corners are multiplied, so position and size scale together: (2,1,3,4) scaled
            /// by 2 becomes (4,2,6,8).
            /// </summary>
            public void Scale(int scale)
            {
                SetMinMax(xMin * scale, yMin * scale,
                          xMax * scale, yMax * scale);
            }

            public void SetMinMax(int xMin, int yMin, int xMax, int yMax)
            {
                this.x = xMin;
                this.y = yMin;
                this.width = xMax - xMin;
                this.height = yMax - yMin;
            }
        }

        public class Node
        {
            public Rect rect;
            public Atlas.Node[] child;
            /// <summary>
            /// Set on a leaf that holds a placed rectangle; a filled leaf rejects every later
            /// request and never splits.
            /// </summary>
            public bool fill;


            public Node(int x, int y, int width, int height)
            {
                rect.x = x;
                rect.y = y;
                rect.width = width;
                rect.height = height;
                child = new Atlas.Node[2];
                child[0] = null;
                child[1] = null;
            }

            public bool IsLeaf()
            {
                return child[0] == null && child[1] == null;
            }

            public Atlas.Node Insert(int width, int height)
            {
                if (IsLeaf())
                {
                    if (fill) return null;
                    if (width > rect.width || height > rect.height) return null;
                    if (width == rect.width && height == rect.height)
                    {
                        fill = true;
                        return this;
                    }

                    int dw = rect.width - width;
                    int dh = rect.height - height;
                    // Splits along the axis with more leftover. Example: a 100x100 leaf and a
                    // 30x60 request give dw 70 > dh 40, so children are (0,0,30,100) and
                    // (30,0,70,100); the recursive call then splits the first into (0,0,30,60) and
                    // (0,60,30,40) and fills the 30x60 one.
                    if (dw > dh)
                    {
                        child[0] = new Atlas.Node(rect.x, rect.y, width, rect.height);
                        child[1] = new Atlas.Node(rect.x + width, rect.y, rect.width - width, rect.height);
                    }
                    else
                    {
                        child[0] = new Atlas.Node(rect.x, rect.y, rect.width, height);
                        child[1] = new Atlas.Node(rect.x, rect.y + height, rect.width, rect.height - height);
                    }

                    return child[0].Insert(width, height);
                }
                else
                {
                    // The first child is always tried before the second, so placements pack toward
                    // the origin.
                    var w = child[0].Insert(width, height);
                    if (w != null) return w;
                    return child[1].Insert(width, height);
                }
            }
        }

        private Atlas.Node root;
        private Rect bounds;
        public Atlas(int width, int height)
        {
            root = new Atlas.Node(0, 0, width, height);
        }

        /// <summary>
        /// Returns the filled node whose rect is the placement, or null when no free leaf can hold
        /// the size.
        /// </summary>
        public Atlas.Node Add(int width, int height)
        {
            Atlas.Node node = root.Insert(width, height);
            if (node != null)
            {
                // Bounds of zero size count as nothing placed yet, so the first placement is taken
                // as is.
                if (bounds.width == 0 && bounds.height == 0)
                {
                    bounds = node.rect;
                }
                else
                {
                    bounds = Encapsulate(bounds, node.rect);
                }
            }

            return node;
        }

        public Rect Bounds => bounds;

        /// <summary>
        /// Example: (0,0,30,60) and (30,0,70,100) give (0,0,100,100).
        /// </summary>
        public static Rect Encapsulate(Rect rect1, Rect rect2)
        {
            Rect rect_Union = new Rect();
            rect_Union.SetMinMax(Mathf.Min(rect1.xMin, rect2.xMin), Mathf.Min(rect1.yMin, rect2.yMin),
                                 Mathf.Max(rect1.xMax, rect2.xMax), Mathf.Max(rect1.yMax, rect2.yMax));
            return rect_Union;
        }
    }
}
