/*
 * Supplies a localization key, not display text, for the title.
 */
namespace Drasario.GCU3.UI
{
	public interface ILocalizedTitleUIDataProvider
	{
		string TitleLocalizedKey { get; } 
	}
}
