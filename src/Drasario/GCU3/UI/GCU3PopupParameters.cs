using Drasario.CoreUI.Popup;

namespace Drasario.GCU3.UI
{
	/// <summary>
	/// The structure containing all important information about a GCU3 Popup
	/// </summary>
	public struct GCU3PopupParameters : IPopupParameters
	{
		/// <summary>
		/// Contains the title of the popup
		/// </summary>
		public string TitleText;

		/// <summary>
		/// Contains the body of the popup
		/// </summary>
		public string BodyText;

		/// <summary>
		/// Contains the text of the first button of the popup
		/// </summary>
		public string FirstButtonText;

		/// <summary>
		/// Contains the text of the second button of the popup
		/// </summary>
		public string SecondButtonText;

		/// <summary>
		/// Contains the amount of button that the popup needs to display
		/// </summary>
		public int ButtonCount;
	}
}
