/*
 * Supplies ready-made tooltip text and whether the tooltip is enabled.
 */
namespace Drasario.GCU3.UI
{
	public interface ITooltipUIDataProvider
	{
		string TooltipText { get; }
		bool   EnableTooltip { get; }
	}
}
