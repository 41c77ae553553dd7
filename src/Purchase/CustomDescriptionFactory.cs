/*
 * Turns a CustomPurchaseType into a new instance of its description subclass, and reports whether
 * a type is unique by reading that subclass's static IsUnique. The two methods keep separate type
 * lists, so a new custom type needs a case in each to get its own class and its own uniqueness.
 */
using Drasario.Common;

namespace Purchase
{
    public class CustomDescriptionFactory
    {
        static public CustomDescription InstantiateFromType(CustomPurchaseType customType)
        {
            // Each call returns a new object; types without a case are logged and return null, so
            // callers must check the result.
            switch (customType)
            {
                case CustomPurchaseType.Time: return new TimeUnitDescription();
                case CustomPurchaseType.Rewind: return new RewindUnitDescription();
                case CustomPurchaseType.DailyEventReroll: return new DailyEventRerollDescription();
                case CustomPurchaseType.DailyEventRetry: return new DailyEventRetryDescription();
                case CustomPurchaseType.RecreativeActivity: return new RecreativeActivityDescription();
                case CustomPurchaseType.SocialAction: return new SocialActionDescription();
                case CustomPurchaseType.Tutorial: return new TutorialDescription();
				case CustomPurchaseType.FirstTime: return new FirstTimeDescription();
				case CustomPurchaseType.Tier: return new TierDescription();
                case CustomPurchaseType.ESportsEntry: return new ESportsEntryDescription();
                case CustomPurchaseType.StickerCategory: return new StickerCategoryDescription();
                case CustomPurchaseType.Gift: return new GiftDescription();
                default: Logger.LogError("CustomDescriptionFactory", "Can't instanciate type" + customType);
                    return null;
            }
        }

        static public bool IsUnique(CustomPurchaseType customType)
        {
            // Statics cannot be overridden, so each type is mapped to its class by hand. Any type
            // without a branch here, such as SocialAction or Tutorial, falls back to
            // CustomDescription.IsUnique, which is false.
            if (customType == CustomPurchaseType.Time) return TimeUnitDescription.IsUnique;
            else if (customType == CustomPurchaseType.Rewind) return RewindUnitDescription.IsUnique;
            else if (customType == CustomPurchaseType.DailyEventReroll) return DailyEventRerollDescription.IsUnique;
            else if (customType == CustomPurchaseType.DailyEventRetry) return DailyEventRetryDescription.IsUnique;
            else if (customType == CustomPurchaseType.RecreativeActivity) return RecreativeActivityDescription.IsUnique;
            else if (customType == CustomPurchaseType.Tier) return TierDescription.IsUnique;
            else if(customType == CustomPurchaseType.Gift) return GiftDescription.IsUnique;
            else
                return CustomDescription.IsUnique;
        }
    }
}
