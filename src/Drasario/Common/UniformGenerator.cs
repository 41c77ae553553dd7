/*
 * Maps UniformOneGenerator draws linearly onto a range stored as a minimum plus a length, and
 * reports the mean and variance of a uniform distribution over that range.
 */
namespace Drasario.Common
{
    public class UniformGenerator : IRandomNumberGenerator
    {
        /// <summary>
        /// Seed 0 is passed, so every instance built without a seed produces the same sequence.
        /// </summary>
        public UniformGenerator() : this( default( Range ), 0 ) { }
        public UniformGenerator( Range range ) : this( range, 0 ) { }
        public UniformGenerator( Range range, int seed )
        {
            _rand = new UniformOneGenerator( seed );
            _min = range.Min;
            _length = range.Length;
        }

        public float Mean { get { return (_min + _min + _length) / 2.0f; } }
        /// <summary>
        /// Example: min 2 and length 6 give a mean of (2 + 2 + 6) / 2 = 5 and a variance of 36 / 12
        /// = 3.
        /// </summary>
        public float Variance { get { return (_length * _length) / 12; } }

        public Range Range { get { return new Range( _min, _min + _length ); } }

        public void Destroy()
        {
            if ( _rand != null )
            {
                _rand.Destroy();
                _rand = null;
            }
        }

        public float Next()
        {
            return _rand.Next() * _length + _min;
        }

        /// <summary>
        /// Uses max - min for this call only and ignores the stored range.
        /// </summary>
        public float Next( float min, float max )
        {
            float length = max - min;
            return _rand.Next() * length + min;
        }

        public void SetSeed( int seed )
        {
            _rand = new UniformOneGenerator( seed );
        }

        private UniformOneGenerator _rand;
        private float _min;
        private float _length;
    }
}
