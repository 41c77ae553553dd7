/*
 * Stores an AnimationCurve key's time, value and in and out tangents as fields marked
 * DtdSerializeField, and converts whole lists of them to and from curves. Only these four numbers
 * are copied from a Keyframe, so a round trip through this class keeps nothing else of the key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Drasario.Serialization;

namespace Drasario.Common
{
	[Serializable]
	public class SerializableKeyframe
	{
		[DtdSerializeField] float _inTangent;
		[DtdSerializeField] float _outTangent;
		[DtdSerializeField] float _time;
		[DtdSerializeField] float _value;

		public SerializableKeyframe( Keyframe keyframe, AnimationCurve curve, int keyIndex )
		{
			_inTangent = keyframe.inTangent;
			_outTangent = keyframe.outTangent;
			_time = keyframe.time;
			_value = keyframe.value;
		}

		public static void ApplyToAnimationCurve( ref AnimationCurve curve, List<SerializableKeyframe> keyframes )
		{
			Keyframe[] curveKeyframes = new Keyframe[ keyframes.Count ];
			for ( int i = 0; i < keyframes.Count; i++ )
				curveKeyframes[ i ] = keyframes[ i ].ToKeyframe( curve, i );
			// A new curve instance built from the keys replaces the caller's reference, which is
			// why curve is passed by ref; the old curve object itself is not changed.
			curve = new AnimationCurve( curveKeyframes );
		}

		public static void ExtractFromAnimationCurve( AnimationCurve curve, ref List<SerializableKeyframe> keyframes )
		{
			// Clearing first leaves the list holding exactly the curve's keys, in order.
			keyframes.Clear();
			for ( int i = 0; i < curve.keys.Length; i++ )
			{
				SerializableKeyframe serializableKeyframe = new SerializableKeyframe( curve.keys[ i ], curve, i );
				keyframes.Add( serializableKeyframe );
			}
		}

		public Keyframe ToKeyframe( AnimationCurve curve, int index )
		{
			return new Keyframe( _time, _value, _inTangent, _outTangent );
		}

		public override bool Equals( object obj )
		{
			// The exact runtime type must match, so a derived instance never equals a base one;
			// the four floats are then compared with !=, so a NaN field makes two keyframes
			// unequal.
			if ( obj == null || this.GetType() != obj.GetType() )
			{
				return false;
			}

			SerializableKeyframe s = obj as SerializableKeyframe;
			if ( _inTangent != s._inTangent )
				return false;

			if ( _outTangent != s._outTangent )
				return false;

			if ( _time != s._time )
				return false;

			if ( _value != s._value )
				return false;

			return true;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}
}
