/*
 * Base data for hub mechanisms, used by both axle and wheel hubs: a shaft anchor, direction,
 * width, mass, a friction-combination value, degree-of-freedom values and four control flags.
 * Clone copies all of it from another hub, and subclasses add their own fields on top. Radius is
 * left to subclasses, and the lifecycle hooks do nothing here.
 */
using System.Collections.Generic;
using UnityEngine;
using Drasario.Serialization;

namespace Drasario.Vehicle
{
	public abstract class HubMechanismData : MechanismData
	{
		[DtdSerializeField] ShaftAnchorData _axleShaftAnchorData = new ShaftAnchorData();
		public ShaftAnchorData AxleShaftAnchorData => _axleShaftAnchorData;

		[DtdSerializeField] float _direction = 1f;
		public float Direction => _direction;

		[DtdSerializeField] float _width;
		public float Width
		{
			get => _width;
			// Only subclasses set Width: the axle from the wheel positions, the wheel from its
			// local bounds.
			protected set => _width = value;
		}

		[DtdSerializeField] float _mass;
		public float Mass => _mass;

		[DtdSerializeField] float _frictionImpulsesCombination;
		public float FrictionImpulsesCombination => _frictionImpulsesCombination;
		
		[DtdSerializeField] List<float> _degreeOfFreedom = new List<float>(2);
		public List<float> DegreeOfFreedom => _degreeOfFreedom;

		[DtdSerializeField] bool _isBrakingControlEnabled;
		public bool IsBrakingControlEnabled => _isBrakingControlEnabled;

		[DtdSerializeField] bool _isAbsControlEnabled;
		public bool IsAbsControlEnabled => _isAbsControlEnabled;

		[DtdSerializeField] bool _isHandbrakeEnabled;
		public bool IsHandbrakeEnabled => _isHandbrakeEnabled;

		[DtdSerializeField] bool _isTractionControlEnabled;
		public bool IsTractionControlEnabled => _isTractionControlEnabled;

		public abstract float Radius { get; }

		public virtual void Clone(IData data)
		{
			// data must be a HubMechanismData, or the as cast gives null and the next line throws.
			// The anchor and the list are filled in place, so this instance never shares them with
			// the source.
			var hubData = data as HubMechanismData;
			_isBrakingControlEnabled = hubData._isBrakingControlEnabled;
			_isAbsControlEnabled = hubData._isAbsControlEnabled;
			_isHandbrakeEnabled = hubData._isHandbrakeEnabled;
			_isTractionControlEnabled = hubData._isTractionControlEnabled;
			_axleShaftAnchorData.Clone(hubData._axleShaftAnchorData);
			_direction = hubData._direction;
			_width = hubData._width;
			_mass = hubData._mass;
			_frictionImpulsesCombination = hubData._frictionImpulsesCombination;
			_degreeOfFreedom.Clear();
			_degreeOfFreedom.AddRange(hubData._degreeOfFreedom);
		}

		/// <summary>
		/// Throws ArgumentOutOfRangeException for an index outside the list.
		/// </summary>
		public float GetDegreeOfFreedom(int index)
		{
			return _degreeOfFreedom[index];
		}

		public override void OnPostDeserialize() { }
		public override void OnPreRemove() { }
		public override void CreateNativeCurves() { }
	}
}
