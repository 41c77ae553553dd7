/*
 * Supplies ready-made title text rather than a localization key.
 */
namespace Drasario.GCU3.UI
{
	public interface ITitleUIDataProvider
	{
		string TitleText { get; } 
	}
}
