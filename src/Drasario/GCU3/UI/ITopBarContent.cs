/*
 * Top bar setup: three localization keys for titles and info, and three display toggles.
 */
namespace Drasario.GCU3.UI
{
	public interface ITopBarContent
	{
		string TitleLocalizedTextKey { get; }
		string SecondaryTitleLocalizedTextKey { get; }
		string InfoLocalizedTextKey { get; }
		bool IsShowWalletMainCurrency { get; }
		bool IsShowWalletResources { get; }
		bool ShowDecorativeTitle { get; }
	}
}
