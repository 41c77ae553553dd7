using System;

namespace Drasario.Common
{
/// <summary>
/// Random number generator, using an exponential probability distribution
/// whose next value function is g(y) = - 1/rate*log(1-y).
/// </summary>
/// <remarks>
/// See http://en.wikipedia.org/wiki/Exponential_distribution
/// </remarks>
public class ExponentialGenerator : IRandomNumberGenerator
{
	/// <summary>
	/// Supplies the uniform values fed into the logarithm.
	/// </summary>
	UniformOneGenerator rand;
	
	private float rate;
	
	/// <summary>
	/// Gets the expected value for this sequence of number.
	/// </summary>
	public float Mean
	{
		// For rate 2 the mean is 0.5 and the variance 0.25.
		get{ return 1f / rate; }
	}
	
	/// <summary>
	/// Gets the rate parameter used by this generator ecuation.
	/// </summary>
	public float Rate
	{
		get{ return rate; }
	}
	
	/// <summary>
	/// Gets the theoretical variance of this sequence of numbers.
	/// </summary>
	public float Variance
	{
		get{ return 1f / ( rate * rate ); }
	}
	
	/// <summary>
	/// Create a new Exponential Generator using a specified rate parameter
	/// and a default seed.
	/// </summary>
	public ExponentialGenerator( float rate):
		this( rate, 0 ) {}
	
	/// <summary>
	/// Create a new Exponential Generator using a specified rate parameter
	/// and the specified seed.
	/// </summary>
	public ExponentialGenerator( float rate, int seed )
	{
		// Zero or negative rates are rejected so the division in Next and in the properties stays
		// meaningful.
		if( rate <= 0f )
			throw new ArgumentException( "Rate value should be greater than zero." );
		
		rand = new UniformOneGenerator( seed );
		this.rate = rate;
	}
	
	/// <summary>
	/// Generates the next random number.
	/// </summary>
	public float Next()
	{
		// Inverse transform sampling: with y uniform, -ln(y)/rate is exponential, since 1-y and y
		// share a distribution. For y 0.5 and rate 2 this gives about 0.347.
		return -(float)Math.Log( rand.Next() ) / rate;
	}

	public void SetSeed( int seed )
	{
		// Replaces the uniform source, so the sequence restarts for that seed.
		rand = new UniformOneGenerator ( seed );
	}
}
}
