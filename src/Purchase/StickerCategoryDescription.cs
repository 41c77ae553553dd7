/*
 * Custom description registered as CustomPurchaseType.StickerCategory that adds nothing beyond its
 * base.
 */
using Drasario.Core.Purchase;

namespace Purchase
{
    public class StickerCategoryDescription : CustomDescription
    {
        public StickerCategoryDescription() : base(CustomPurchaseType.StickerCategory)
        {
        }
    }
}
