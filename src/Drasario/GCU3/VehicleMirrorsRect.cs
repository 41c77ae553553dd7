/*
 * Stores a size for vehicle mirrors; AspectRatio is height over width, so Bounds (2, 1) gives 0.5.
 */
using Drasario.GCU3.Graphics;
using UnityEngine;


namespace Drasario.GCU3
{
    public class VehicleMirrorsRect : MonoBehaviour
    {
        public float AspectRatio => Bounds.y / Bounds.x;

        [SerializeField] public Vector2 Bounds = new Vector2(1, 1);
    }
}
