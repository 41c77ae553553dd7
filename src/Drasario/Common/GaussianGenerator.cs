namespace Drasario.Common
{
/// <summary>
/// Normal distribution made by scaling and shifting a standard normal source.
/// </summary>
public class GaussianGenerator : IRandomNumberGenerator
{
	StandardGenerator rand;
	
	float mean;
	float stdDev;

	/// <summary>
	/// Gets the mean of the generated sequence.
	/// </summary>
	public float Mean
	{
		get{ return mean; }
	}
	
	/// <summary>
	/// Gets the variance of the generated sequence.
	/// </summary>
	public float Variance
	{
		get{ return stdDev * stdDev; }
	}
	
	/// <summary>
	/// Gets the standard deviation used by this generator, which is the
	/// square root of the variance.
	/// </summary>
	public float StdDev
	{
		get{ return stdDev; }
	}

	/// <summary>
	/// Create a new instance of Gaussian Generators using a specified mean, standard
	/// deviation and a default seed.
	/// </summary>
	public GaussianGenerator( float mean, float stdDev ):
		this( mean, stdDev, 0 ) {}
	
	/// <summary>
	/// Create a new instance of Gaussian Generators using a specified mean, standard
	/// deviation and specific seed.
	/// </summary>
	public GaussianGenerator( float mean, float stdDev, int seed )
	{
		this.mean = mean;
		// stdDev is not checked; a negative value mirrors the samples around the mean while
		// Variance stays positive.
		this.stdDev = stdDev;
		
		this.rand = new StandardGenerator( seed );
	}
	
	/// <summary>
	/// Generates the next random number.
	/// </summary>
	public float Next()
	{
		// Maps a standard sample z to z*stdDev+mean; for mean 10, stdDev 2 and z 1.5 the result is
		// 13.
		return rand.Next() * stdDev + mean;
	}

	public void SetSeed( int seed )
	{
		// Creates a fresh source, so the same seed gives the same sequence again.
		rand = new StandardGenerator( seed );
	}
}
}
