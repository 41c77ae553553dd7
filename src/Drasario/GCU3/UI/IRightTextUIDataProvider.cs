/*
 * Supplies ready-made right text rather than a localization key.
 */
namespace Drasario.GCU3.UI
{
	public interface IRightTextUIDataProvider
	{
		string RightText { get; } 
	}
}
