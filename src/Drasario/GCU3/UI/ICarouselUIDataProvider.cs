/*
 * Carousel UI data: icon visibility, settable left and right press requests, and a pip count.
 */
namespace Drasario.GCU3.UI
{
	public interface ICarouselUIDataProvider
	{
		bool   ShowCarouselIcons   { get; }
		bool   IsLeftPressRequested  { get; set; }
		bool   IsRightPressRequested { get; set; }
		int    CarouselPipsCount     { get; }
	}
}
