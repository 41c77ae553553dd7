/*
 * Keeps three achievement progress counters for a save: a score count, seconds spent above a high
 * velocity threshold and a running total of grazed highway vehicles. Reset zeroes all three, and
 * SerializeVersionned passes each field by ref under a fixed key. The version argument is not
 * read, so every version uses the same three-field layout.
 */
using Drasario.Game.Save;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.Save
{
	public sealed class GCU3AchievementsSaveData : IVersionnedSaveData<GCU3AchievementsSaveVersions>
	{
		public int FullUnlimitedScoreCount
		{
			get { return _fullUnlimitedScoreCount; }
			set { _fullUnlimitedScoreCount = value; }
		}
		public float DurationInSecondsOverHighThresholdVelocity
		{
			get { return _durationInSecondsOverHighThresholdVelocity; }
			set { _durationInSecondsOverHighThresholdVelocity = value; }
		}
		public int TotalAmountGrazedVehiclesOnHighway
		{
			get { return _totalAmountGrazedVehiclesOnHighway; }
			set { _totalAmountGrazedVehiclesOnHighway = value; }
		}
		public override void Reset()
		{
			_fullUnlimitedScoreCount = 0;
			_durationInSecondsOverHighThresholdVelocity = 0.0f;
			_totalAmountGrazedVehiclesOnHighway = 0;
		}
		protected override void SerializeVersionned(ISerializer serializer, GCU3AchievementsSaveVersions serializedVersion)
		{
			// Each key string matches the field's own name, and the calls run in the same order
			// whether reading or writing.
			serializer.Serialize(ref _fullUnlimitedScoreCount, "_fullUnlimitedScoreCount");
			serializer.Serialize(ref _durationInSecondsOverHighThresholdVelocity, "_durationInSecondsOverHighThresholdVelocity");
			serializer.Serialize(ref _totalAmountGrazedVehiclesOnHighway, "_totalAmountGrazedVehiclesOnHighway");
		}
		private int _fullUnlimitedScoreCount;
		private float _durationInSecondsOverHighThresholdVelocity;
		private int _totalAmountGrazedVehiclesOnHighway;
	}
}
