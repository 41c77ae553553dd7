/*
 * Wraps a ThreadSafeRandom and returns NextDouble as a float, reporting the mean 0.5 and variance
 * 1/12 of a uniform unit distribution; the parameterless constructor seeds with 0, so its sequence
 * is the same in every instance.
 */
namespace Drasario.Common
{
    public class UniformOneGenerator : IRandomNumberGenerator
    {
        public UniformOneGenerator()
        {
            _rand = new ThreadSafeRandom( 0 );
        }
        public UniformOneGenerator( int seed )
        {
            _rand = new ThreadSafeRandom( seed );
        }

        public float Mean { get { return 0.5f; } }
        public float Variance { get { return 1/12.0f; } }

        /// <summary>
        /// After Destroy, _rand is null, so Next must not be called until SetSeed creates a new
        /// one.
        /// </summary>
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
            return (float)_rand.NextDouble();
        }

        public void SetSeed( int seed )
        {
            _rand = new ThreadSafeRandom( seed );
        }

        private ThreadSafeRandom _rand;
    }
}
