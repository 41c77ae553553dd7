/*
 * A Unity property attribute that carries one Type, set in its constructor and exposed read-only
 * through LinkTargetType.
 */
using UnityEngine;
using System;

namespace Drasario.Core
{
	public class UniqueIdLinkerAttribute : PropertyAttribute
	{
		private readonly Type _linkTargetType;

		public Type LinkTargetType => _linkTargetType;


		public UniqueIdLinkerAttribute(Type linkTargetType)
        {
			_linkTargetType = linkTargetType;
        }
	}
}
