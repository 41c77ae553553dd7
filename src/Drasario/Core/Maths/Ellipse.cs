using UnityEngine;
using System;

namespace Drasario.Core.Maths
{
    /// <summary>
    /// An axis-aligned ellipse. The radii can only be set through the constructors, so Focus stays
    /// consistent with them.
    /// </summary>
    public class Ellipse
    {
        // The radius in the x direction (equator)
        private float _radiusX = 1.0f;
        // The radius in the y direction (poles)
        private float _radiusY = 1.0f;

        private Vector2 _position;

        // Position (center of the ellipse)
        public Vector2 Position
        {
            get => _position;
            set { _position = value; }
        }

        // The radius in the x direction (equator)
        public float RadiusX
        {
            get => _radiusX;
        }

        // The radius in the y direction (poles)
        public float RadiusY
        {
            get => _radiusY;
        }

        private float _focus;

        // Focus (only informational purspose)
        public float Focus
        {
            get => _focus;
        }

        // Default constructor - unit circle
        public Ellipse()
        {
            ComputeFocus();
        }

        // Basic constructor - same center and direction
        public Ellipse(float radiusX, float radiusY)
        {
            _radiusX = radiusX;
            _radiusY = radiusY;
            ComputeFocus();
        }

        // Basic constructor - same direction
        public Ellipse(float radiusX, float radiusY, Vector2 position)
        {
            _radiusX = radiusX;
            _radiusY = radiusY;
            _position = position;
            ComputeFocus();
        }

        // Functions
        public float GetRadiusFromPoint(Vector2 point)
        {
            Vector2 dir = point - _position;
            Vector2 normalizedDir = dir.normalized;
            if (normalizedDir.x == 0.0f && normalizedDir.y == 0.0f)
            {
                return -1.0f;
            }
            float angle = Mathf.Acos(normalizedDir.x);

            return GetRadiusFromAngle(angle);
        }

        /// <summary>
        /// Polar radius from the centre, ab / √(b²cos²θ + a²sin²θ), with the angle in radians. For
        /// example, a = 2 and b = 1 give 2 at 0 and 1 at π/2.
        /// </summary>
        public float GetRadiusFromAngle(float angle)
        {
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);

            double mul = RadiusX * RadiusY;
            double a = RadiusX * RadiusX * sin * sin;
            double b = RadiusY * RadiusY * cos * cos;
            return (float) (mul / Math.Sqrt(a + b));
        }

        // Computes the E - focus
        private void ComputeFocus()
        {
            // Which one is bigger ? We cannot assume it.
            if (_radiusX > _radiusY)
            {
                _focus = Mathf.Sqrt(_radiusX * _radiusX - _radiusY * _radiusY);
            }
            else
            {
                _focus = Mathf.Sqrt(_radiusY * _radiusY - _radiusX * _radiusX);
            }
        }
    }
}
