/*
 * Keeps achievement progress counters in memory and writes them to a JSON file after each change.
 * The constructor points a JSON serializer at a local path that the strategy resolves. TryInit or
 * TryNew then creates the data object, which TryLoad fills in place and TrySave encodes, both
 * under the key AchievementsSaveData. Each Increase method updates one counter and awaits a save
 * before returning.
 */
namespace Drasario.GCU3.Game.Save
{
    using System.Threading.Tasks;
    using Drasario.Game.Save;
    using Drasario.GCU3.Save;

    public sealed partial class GCU3AchievementsSaveModule : IRuntimeSaveModule
    {
        public GCU3AchievementsSaveModule(in ISaveStrategy strategy) : base(strategy)
        {
            var fullPath = Strategy.FormatLocalPath("AchievementsSaveData.json");
            _serializer = new SaveDataSerializerJSON(fullPath);
        }
        
        /// <summary>
        /// Returns the count after the increment, so a stored 4 becomes 5 and 5 is returned once
        /// the save attempt finishes, whatever that attempt reports.
        /// </summary>
        public async Task<int> IncreaseFullUnlimitedScoreCount()
        {
            _achievementsSaveData.FullUnlimitedScoreCount++;
            await TrySave();

            return _achievementsSaveData.FullUnlimitedScoreCount;
        }

        public float GetDurationOverHighVelocity()
        {
            return _achievementsSaveData.DurationInSecondsOverHighThresholdVelocity;
        }

        /// <summary>
        /// Adds to a running total in seconds, so 12.5 already stored plus 3 gives 15.5.
        /// </summary>
        public async Task IncreaseDurationOverHighVelocity(float durationOverHighVelocity)
        {
            _achievementsSaveData.DurationInSecondsOverHighThresholdVelocity += durationOverHighVelocity;
            await TrySave();
        }

        public int GetTotalAmountGrazedVehiclesOnHighway()
        {
            return _achievementsSaveData.TotalAmountGrazedVehiclesOnHighway;
        }

        public async Task IncreaseTotalAmountGrazedVehiclesOnHighway(int amountGrazedVehiclesOnHighway)
        {
            _achievementsSaveData.TotalAmountGrazedVehiclesOnHighway += amountGrazedVehiclesOnHighway;
            await TrySave();
        }
        
        /// <summary>
        /// Drops the in-memory data and has the serializer delete its stored data before the base
        /// cleanup; the null-conditional call skips the serializer once it has been cleared.
        /// </summary>
        public override void Delete()
        {
            _achievementsSaveData = null;
            
            _serializer?.Delete();
            _serializer = null;
            
            base.Delete();
        }

        public override async Task<bool> TryInit()
        {
            var result = await base.TryInit();
            _achievementsSaveData = new();

            return result;
        }

        public override async Task<bool> TryNew()
        {
            _achievementsSaveData = new();
            await TrySave();
            return true;
        }

        /// <summary>
        /// Decodes into the existing object, so TryInit or TryNew must have created it first.
        /// </summary>
        public override async Task<bool> TryLoad()
        {
            return await _serializer.TryDecode(_achievementsSaveData, "AchievementsSaveData");
        }

        /// <summary>
        /// Keeps the same object and only resets it, unlike Delete, which sets it to null.
        /// </summary>
        public override void Unload()
        {
            _achievementsSaveData?.Reset();
        }

        public override async Task<bool> TrySave()
        {
            return await _serializer.TryEncode(_achievementsSaveData, "AchievementsSaveData");
        }
    }
}
