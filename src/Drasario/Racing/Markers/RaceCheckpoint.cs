/*
 * Race marker whose only extra state is the serialized return-checkpoint flag, which can be set
 * directly or derived from a ReturnCheckpoint placement.
 */
using UnityEngine;

namespace Drasario.Racing.Markers
{
	public class RaceCheckpoint : IRaceMarker
	{
		public override bool IsReturnCheckpoint
		{
			get
			{
				return _isReturnCheckpoint;
			}
			set
			{
				_isReturnCheckpoint = value;
			}
		}

		[Tooltip("Check this if the checkpoint is located in a roundabout. It informs the game that the player is returning in the reverse direction.")]
		[SerializeField]
		private bool _isReturnCheckpoint = false;

		/// <summary>
		/// None and any unknown value clear the flag. First, Unique and Second set it to true in
		/// both directions, because both private helpers set it; reverse only chooses which helper
		/// runs.
		/// </summary>
		public void SetAsReturnCheckpoint(ReturnCheckpoint place, bool reverse)
		{
			switch (place)
			{
				case ReturnCheckpoint.None:
					_isReturnCheckpoint = false;
					break;
				case ReturnCheckpoint.First:
				case ReturnCheckpoint.Unique:
					if (!reverse)
					{
						PlaceTrackEndReturnCheckpoint();
					}
					else
					{
						PlaceTrackBeginningReturnCheckpoint();
					}
					break;
				case ReturnCheckpoint.Second:
					if (!reverse)
					{
						PlaceTrackBeginningReturnCheckpoint();
					}
					else
					{
						PlaceTrackEndReturnCheckpoint();
					}
					break;
				default:
					_isReturnCheckpoint = false;
					break;
			}
		}

		private void PlaceTrackBeginningReturnCheckpoint()
		{
			_isReturnCheckpoint = true;
		}

		private void PlaceTrackEndReturnCheckpoint()
		{
			_isReturnCheckpoint = true;
		}
	}
}
