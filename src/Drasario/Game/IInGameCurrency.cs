/*
 * Lists the currency formatting styles and declares a currency that can format itself in a chosen
 * style and be multiplied by a factor.
 */
namespace Drasario.Game
{
    public enum CurrencyFormatStyle
    {
        FrontEndPurchase,
        FrontEndReward,
        ICON,
        ICON_SCALE,
        WithIcon,
        IconSmaller,
        Full,
        HTMLColor,
        TextMeshPro_SkinnyFont,
    }
    public interface IInGameCurrency
    {
        string Format(CurrencyFormatStyle style);

        IInGameCurrency MultiplyBy(float factor);
    }
}
