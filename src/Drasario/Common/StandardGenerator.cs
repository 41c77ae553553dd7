/*
 * Produces normally distributed values with mean 0 and variance 1 by the polar method on uniform
 * draws from UniformOneGenerator. Each accepted pair of draws yields two results, and the second
 * is cached and returned on the next call.
 */
using System;

namespace Drasario.Common
{
    public class StandardGenerator : IRandomNumberGenerator
    {
        public float Mean { get { return 0; } }
        public float Variance { get { return 1; } }

        public StandardGenerator()
        {
            _rand = new UniformOneGenerator();
        }

        public StandardGenerator( int seed )
        {
            _rand = new UniformOneGenerator( seed );
        }

        public float Next()
        {
            if ( _useSecond )
            {
                _useSecond = false;
                return _secondValue;
            }

            float val1, val2, W;
            do
            {
                val1 = _rand.Next() * 2.0f - 1.0f;
                val2 = _rand.Next() * 2.0f - 1.0f;
                W = val1 * val1 + val2 * val2;
            } while ( W >= 1.0f );

            // Example: val1 0.3 and val2 0.4 give W 0.25 and a factor of sqrt(-2 ln 0.25 / 0.25),
            // about 3.33, so the results are about 1.00 now and about 1.33 on the next call.
            W = (float)System.Math.Sqrt( -2.0 * System.Math.Log( W ) / W );
            float mult1 = val1 * W;
            _secondValue = val2 * W;
            _useSecond = true;

            return mult1;
        }

        public void SetSeed( int seed )
        {
            _rand = new UniformOneGenerator( seed );
            // Clearing the cached second value makes the first result after reseeding depend only
            // on the new seed.
            _useSecond = false;
        }

        private UniformOneGenerator _rand;
        private float _secondValue;
        private bool _useSecond = false;
    }
}
