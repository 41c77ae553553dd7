/*
 * Empty PropertyAttribute that carries no data and only tags serialized fields.
 */
using UnityEngine;

namespace Drasario.Common.Tools
{
	public class AnimationCurveBuilderAttribute : PropertyAttribute
  {
	}
}
