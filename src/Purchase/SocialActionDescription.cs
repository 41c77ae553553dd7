/*
 * Non-unique custom description for social actions, registered as CustomPurchaseType.SocialAction.
 * The nested SocialActionType flags each use one bit, so values combine with |; for example,
 * Connection | CarEventShare is 129.
 */
using Drasario.Core.Purchase;
using System;

namespace Purchase
{
    public class SocialActionDescription : CustomDescription
    {
        public static bool IsUnique => false;

        public SocialActionDescription() : base(CustomPurchaseType.SocialAction)
        {
        }

        [Flags]
        public enum SocialActionType
        {
            Connection = 1 << 0,
            PublicationLevelUp = 1 << 1,
            PublicationRace = 1 << 2,
            GodfatherLevelUp = 1 << 3,
            GodfatherFirstConnection = 1 << 4,
            SocialNetworkLike = 1 << 5,
            MediumImportantShare = 1 << 6,
            CarEventShare = 1 << 7
        }
    }
}
