// The story catalog's data in Database.db: the main book, with four chapters. The first's intro has the player buy a first
// car at France's car dealer (validated once a vehicle is owned), its performance shop is France's, its car group the
// dealer's cars, and its one mandatory event is the race in France, one lap with the car last bought, its first place
// rewarded with credits, its first completion with one engineer (the book lets the player gain one); the second
// (France's shop), which finishing the first opens, holds a mandatory race and an optional one open from its start, each
// the race in France, one lap with the car last bought, its first place rewarded with credits. The third has France's shop
// as its main and Japan's as its extra (its race selection offers travel between them), and its one mandatory event is the
// race in Japan (JapanRace), one lap with the car last bought, its first place rewarded with credits. The fourth has no
// performance shop: its two races, the race in France with the car last bought, start straight from CAREER or "Next
// chapter" (the onboarding races). Past the last chapter the book goes on in its infinite chapter: France's shop, and one
// optional race, which can be raced again and again.
using static Drasario.Player.DatabaseFile;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class StoryData
    {
        public const int Book = 7001, Chapter = 7101, InfiniteChapter = 7102, NextChapter = 7103, Event = 7201, FirstPlaceCredits = 5000,
            NextChapterEvent = 7221, OptionalEvent = 7222, InfiniteEvent = 7223, TravelChapter = 7104, JapanEvent = 7231, JapanFirstPlaceCredits = 3000;
        public const int ShoplessChapter = 7105, ShoplessEvent = 7241, ShoplessNextEvent = 7242, ShoplessCredits = 3000;

        public static Fields Data() => CatalogData(new[] { Description("Drasario.GCU3.Catalogs.BookDescription",
            ("_uniqueId", Book), ("_name", "Main"), ("_engineerGainLimit", 1), ("_infiniteChapter", F(("_uniqueId", InfiniteChapter), ("_name", "Infinite"), ("_chapterPerformanceShopAvailability", FranceShop()),
                ("_optionalEvents", new object[] { Race(InfiniteEvent, "STORY_RACE_INFINITE", 1000) }))),
            ("_chapters", new object[] { F(("_uniqueId", Chapter), ("_name", "Chapter 1"),
                ("_chapterIntroBehavior", New("Drasario.GCU3.Catalogs.ForcePurchaseCarChapterIntroBehavior", ("_carDealerUniqueId", CarDealerData.France),
                    ("_validationConditions", F(("_conditionsRoot", New("Drasario.Core.Tools.ConditionLeaf",
                        ("_condition", New("Drasario.Game.Tools.Conditions.OwnAtLeastOneVehicleCondition")))))))),
                ("_chapterPerformanceShopAvailability", New("Drasario.GCU3.Catalogs.OnlyMainPerformanceShop", ("_mainPerformanceShopCountryUid", CountryData.France))),
                ("_carGroupUnlockedUId", VehicleData.StarterGroup),
                ("_goToNextChapterLocalizedString", F(("_identifier", "STORY_NEXT_CHAPTER"))),
                ("_mandatoryEvents", new object[] { F(("_uniqueId", Event), ("_editionName", "Chapter 1 race"),
                    ("_rewards", F(("_firstPositionReward", New("Drasario.GCU3.Catalogs.CurrencyReward",
                        ("_currency", F(("_currencyTypeId", Career.Prices.Credits), ("_credits", FirstPlaceCredits))))),
                        ("_firstTimeCompletionReward", New("Drasario.GCU3.Catalogs.EngineerReward", ("_amount", 1))))),
                    ("_raceContext", F(("_race", RaceSelection.Race), ("_lapCount", 1), ("_vehicleSelectionOverride", New("Drasario.GCU3.Catalogs.LastBoughtVehicleSelectionOverride"))))) })),
                F(("_uniqueId", NextChapter), ("_name", "Chapter 2"), ("_chapterPerformanceShopAvailability", FranceShop()),
                    ("_goToNextChapterLocalizedString", F(("_identifier", "STORY_NEXT_CHAPTER"))),
                    ("_mandatoryEvents", new object[] { Race(NextChapterEvent, "STORY_RACE_CHAPTER2", 6000) }),
                    ("_optionalEvents", new object[] { Race(OptionalEvent, "STORY_RACE_OPTIONAL", 2000) })),
                F(("_uniqueId", TravelChapter), ("_name", "Chapter 3"),
                    ("_chapterPerformanceShopAvailability", New("Drasario.GCU3.Catalogs.MainAndExtraPerformanceShops", ("_mainPerformanceShopCountryUid", CountryData.France),
                        ("_extraPerformanceShopsCountryUids", new object[] { CountryData.Japan }))),
                    ("_goToNextChapterLocalizedString", F(("_identifier", "STORY_TRAVEL_NEXT_CHAPTER"))),
                    ("_mandatoryEvents", new object[] { F(("_uniqueId", JapanEvent), ("_editionName", "Chapter 3 race in Japan"),
                        ("_rewards", F(("_firstPositionReward", New("Drasario.GCU3.Catalogs.CurrencyReward",
                            ("_currency", F(("_currencyTypeId", Career.Prices.Credits), ("_credits", JapanFirstPlaceCredits))))))),
                        ("_raceContext", F(("_race", JapanRace.Race), ("_lapCount", 1), ("_vehicleSelectionOverride", New("Drasario.GCU3.Catalogs.LastBoughtVehicleSelectionOverride"))))) })),
                F(("_uniqueId", ShoplessChapter), ("_name", "Chapter 4"),
                    ("_mandatoryEvents", new object[] { ShoplessRace(ShoplessEvent, "Chapter 4 race"), ShoplessRace(ShoplessNextEvent, "Chapter 4 second race") })) })) });

        private static object FranceShop() => New("Drasario.GCU3.Catalogs.OnlyMainPerformanceShop", ("_mainPerformanceShopCountryUid", CountryData.France));

        /// <summary>An event of the chapters past the first: the race in France, one lap with the car last bought, under its
        /// own name; its first place rewarded with the credits.</summary>
        private static Fields Race(int id, string name, int credits) => F(("_uniqueId", id), ("_editionName", name),
            ("_rewards", F(("_firstPositionReward", New("Drasario.GCU3.Catalogs.CurrencyReward", ("_currency", F(("_currencyTypeId", Career.Prices.Credits), ("_credits", credits))))))),
            ("_raceContext", F(("_specificName", F(("_identifier", name))), ("_race", RaceSelection.Race), ("_lapCount", 1),
                ("_vehicleSelectionOverride", New("Drasario.GCU3.Catalogs.LastBoughtVehicleSelectionOverride")))));

        /// <summary>A race of the shopless chapter: the race in France, one lap with the car last bought, its first place rewarded.</summary>
        private static Fields ShoplessRace(int id, string name) => F(("_uniqueId", id), ("_editionName", name),
            ("_rewards", F(("_firstPositionReward", New("Drasario.GCU3.Catalogs.CurrencyReward",
                ("_currency", F(("_currencyTypeId", Career.Prices.Credits), ("_credits", ShoplessCredits))))))),
            ("_raceContext", F(("_race", RaceSelection.Race), ("_lapCount", 1), ("_vehicleSelectionOverride", New("Drasario.GCU3.Catalogs.LastBoughtVehicleSelectionOverride")))));
    }
}
