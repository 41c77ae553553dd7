/*
 * Supplies a tooltip localization key and whether the tooltip is enabled.
 */
namespace Drasario.GCU3.UI
{
	public interface ILocalizedTooltipUIDataProvider
	{
		string TooltipLocalizedKey { get; }
		bool EnableTooltip { get; }
	}
}
