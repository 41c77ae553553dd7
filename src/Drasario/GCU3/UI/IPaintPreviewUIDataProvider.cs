/*
 * Supplies the paint settings that a UI element uses for its preview.
 */
using Drasario.Racing.Catalogs;

namespace Drasario.GCU3.UI
{
	public interface IPaintPreviewUIDataProvider
	{
		IPaintSettings PaintSettings { get; }
	}
}
