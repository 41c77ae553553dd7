namespace Drasario.Core.Purchase
{
    // Only add item here and do not change the value of existing items as it may be serialized in saved game.
    [System.Serializable]
    public enum PurchaseType : byte
    {
        /// <summary>
        /// Values are spaced apart so new kinds can be inserted between them without renumbering.
        /// </summary>
        Default = 0,
        GridExpand = 10,
        Building = 20,
        ShopTheme = 25,
        Vehicle = 30,
        VehiclePart = 40,
        VehiclePaint = 45,
        VehicleDecal = 50,
        Bundle = 80,
        Engineer = 85,
        EngineerTraining = 90,
        EventPVP = 100,
        Race = 110,
        Consumable = 120,
        Repair = 130,
        Custom = 140,
        Store = 150,
        DailyEventReroll = 160,
        DailyEventRetry = 170,
        Lottery = 180,
        PerformancePart = 190,
        Color = 192,
        Room = 194,
        Theme = 196,
        Features = 198,

        /// <summary>
        /// Count sits at 210, above every real kind; new kinds must take values below it and keep
        /// it last.
        /// </summary>
        Count = 210,        // Must be the last item
    }
}
