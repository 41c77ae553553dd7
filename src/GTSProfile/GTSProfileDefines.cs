/*
 * Two enums with explicit values: the sources that grant currency, numbered 0 to 14, and the kinds
 * of change to owned vehicles. Explicit numbers keep each value fixed even if members are
 * reordered.
 */
namespace GTSProfile
{
    public enum CurrencyProvider
    {
        Debug = 0,
        Challenge = 1,
        LevelUp = 2,
        Purchase = 3,
        VideoAds = 4,
        LoyaltyProgram = 5,
        Tutorial = 6,
        EventComplete = 7,
        EventDailyReward = 8,
        EventFinalReward = 9,
        RaceReward = 10,
        Achievement = 11,
        League = 12,
        PreRegistration = 13,
        TutorialMigration = 14
    }

    public enum VehicleChange
    {
        Add = 0,
        AddAsExtra = 1,
        RemovedFromExtra = 2
    }
}
