/*
 * Enumerations for purchasing: confirm dialog kinds, consumables, hard-conversion modes, custom
 * purchase categories, modifier inputs, payer tiers, regions and modifier types. Consumable,
 * ModifierInputType, PurchaseArea and PurchaseModifierType are stored as bytes. Each member has an
 * explicit number, so values stay fixed when members move.
 */
namespace Purchase
{
    public enum ConfirmDialogType
    {
        ConvertMissingSoftCurrencies = 0,
        SpendPremium = 1,
        FastTrack = 2,
        Cancel = 3,
        OutOfEngineerSingle = 4,
        OutOfEngineerMultiple = 5,
        OutOfPremium = 6,
        JobTargetInUse = 7,
        UnknownError = 8,
        OutOfCurrencies = 9,
        ConfirmPurchase = 10
    }

    public enum Consumable : byte
    {
        Dollar = 0,
        Gold = 1,
        Ticket = 2,
        XP = 3,
        Item = 4,
        Real = 5,
        Star = 6,
        TimeUnit = 7,
        Rewind = 8,
        LotteryTicket = 9,
        LeaguePoint = 10,
        EventPoint = 11,
        LegendPoint = 12,
        /// <summary>
        /// Count is 13, the number of real consumables above it, and it is not itself a consumable.
        /// </summary>
        Count = 13
    }

    public enum ConsumableHardConversionType
    {
        Rate = 0,
        Pivot = 1
    }

    [System.Serializable]
    public enum CustomPurchaseType
    {
        /// <summary>
        /// Values step by 10 from Default, except Rewind at 15, which leaves numbers free between
        /// entries.
        /// </summary>
        Default = 0,
        Time = 10,
        Rewind = 15,
        DailyEventReroll = 20,
        DailyEventRetry = 30,
        RecreativeActivity = 40,
        FirstTime = 50,
        SocialAction = 60,
        Tutorial = 70,
        Tier = 80,
        ESportsEntry = 90,
        StickerCategory = 100,
        Gift = 110
    }

    /// <summary>
    /// Byte values 0 to 5 that select which quantity a modifier reads as its input.
    /// </summary>
    public enum ModifierInputType : byte
    {
        PurchaseCount = 0,
        UserStars = 1,
        ItemCount = 2,
        EngineerCount = 3,
        EventTier = 4,
        SeasonalContent = 5
    }

    public enum PlayerPaymentType
    {
        NonPayer = 0,
        Minnow = 1,
        Dolphin = 2,
        Whale = 3,
        KillerWhale = 4
    }

    /// <summary>
    /// Regions 0 to 7 are byte values, with World at 0.
    /// </summary>
    public enum PurchaseArea : byte
    {
        World = 0,
        Europe = 1,
        Africa = 2,
        Oceania = 3,
        Asia = 4,
        NorthAmerica = 5,
        CentralAmerica = 6,
        SouthAmerica = 7,
        /// <summary>
        /// None is 255, the largest byte value, which keeps it well apart from the region numbers.
        /// </summary>
        None = 255
    }

    /// <summary>
    /// Byte values that name a modifier's type: Bezier 0, Pivot 1, Seasonal 2.
    /// </summary>
    public enum PurchaseModifierType : byte
    {
        Bezier = 0,
        Pivot = 1,
        Seasonal = 2
    }
}
