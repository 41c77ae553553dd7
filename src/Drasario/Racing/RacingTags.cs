/*
 * Declares empty sealed marker classes that implement ILoggerTag, nested to group racing log
 * categories such as vehicle rendering, data, audio, camera and snapshot stages. They have no
 * members, so each one is told apart only by its type.
 */
namespace Drasario.Racing
{
	public sealed class RacingTags : Drasario.Common.ILoggerTag
	{
		/// <summary>
		/// Rendering is nested inside Vehicle, making it a subcategory of the vehicle tag.
		/// </summary>
		public sealed class Vehicle : Drasario.Common.ILoggerTag
		{
			public sealed class Rendering : Drasario.Common.ILoggerTag
			{
			}
		}

		public sealed class Data : Drasario.Common.ILoggerTag
		{
		}

		/// <summary>
		/// Groups the snapshot stages of taking, retrieving and saving, together with test and
		/// debug tags, under one parent tag.
		/// </summary>
		public sealed class SnapshotTags : Drasario.Common.ILoggerTag
		{
			public sealed class TakingSnapshot : Drasario.Common.ILoggerTag
			{
			}
			public sealed class RetrievingSnapshot : Drasario.Common.ILoggerTag
			{
			}
			public sealed class SavingSnapshot : Drasario.Common.ILoggerTag
			{
			}
			public sealed class SnapshotTests : Drasario.Common.ILoggerTag
			{
			}
			public sealed class SnapshotDebug : Drasario.Common.ILoggerTag
			{
			}
		}

		public sealed class RaceModeModuleTag : Drasario.Common.ILoggerTag
		{
		}

		public sealed class VehicleActionTag : Drasario.Common.ILoggerTag
		{
		}

		public sealed class AudioTag : Drasario.Common.ILoggerTag
		{
		}

		public sealed class RaceVehiclesPlacementTag : Drasario.Common.ILoggerTag
		{
		}

		public sealed class RewindTag : Drasario.Common.ILoggerTag
		{
		}

		public sealed class Ghost : Drasario.Common.ILoggerTag
		{
		}

		public sealed class RacerView : Drasario.Common.ILoggerTag
		{
		}

		public sealed class PhotoMode : Drasario.Common.ILoggerTag
		{
		}

		public sealed class Camera : Drasario.Common.ILoggerTag
		{
		}
		public sealed class CinemachineCamera : Drasario.Common.ILoggerTag
		{
		}

		public sealed class VibrationTag: Drasario.Common.ILoggerTag
		{
		}

		public sealed class Countdown: Drasario.Common.ILoggerTag
		{
		}
	}
}
