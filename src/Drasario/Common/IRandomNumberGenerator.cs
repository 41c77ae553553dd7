namespace Drasario.Common
{
	/// <summary>
	/// Interface definition for types wishing to offer random number generator capabilities.
	/// </summary>
	public interface IRandomNumberGenerator
    {
        // Statistics stuff
        float Mean { get; }
        /// <summary>
        /// Mean and Variance describe the distribution that Next draws from.
        /// </summary>
        float Variance { get; }

        void SetSeed(int seed);
        /// <summary>
        /// Returns a float; the range of values is left to the implementation.
        /// </summary>
        float Next();
    }
}
