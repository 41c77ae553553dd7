/*
 * Supplies a localization key, not display text, for the bottom text.
 */
namespace Drasario.GCU3.UI
{
	public interface ILocalizedBottomTextUIDataProvider
	{
		string BottomTextLocalizedKey { get; } 
	}
}
