/*
 * A traversal direction enum stored in one byte, with Forward as the default value 0.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace Drasario.RacingLine.DOTS
{
	public enum TraversalDirection : Byte
	{
		Forward,
		Backward,
		Both
	}
}
