/*
 * Adds single-precision random draws to System.Random, scaling NextDouble's [0, 1) value linearly
 * onto a range the caller gives.
 */
using System;

namespace Drasario.Common
{
    public static class RandomExtensions
	{
		public static float NextFloat(this Random random)
		{
			return (float)random.NextDouble();
		}

		public static float NextFloat(this Random random, float minValue, float maxValue)
		{
			return minValue + random.NextFloat() * (maxValue - minValue);
		}
	}
}
