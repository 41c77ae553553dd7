/*
 * Supplies a localization key, not display text, for the right text.
 */
namespace Drasario.GCU3.UI
{
	public interface ILocalizedRightTextUIDataProvider
	{
		string RightTextLocalizedKey { get; } 
	}
}
