/*
 * Small UI data contracts with one property each, which an item can implement in any combination:
 * multiplayer ownership, disabled, used and negative button states, bottom text, and button
 * height.
 */
namespace Drasario.GCU3.UI
{
	public interface IMultiplayerMenu
	{
		bool IsMultiplayer					  { get; }
		int ResponsiblePlayerId				  { get; }
	}

	///////////////////////////////////////////

	public interface IDisabledButtonUIDataProvider
	{
		bool IsDisabledButton { get; }
	}

	///////////////////////////////////////////

	public interface IUsedButtonUIDataProvider
	{
		bool IsUsedButton { get; }
	}

	///////////////////////////////////////////

	public interface INegativeButtonUIDataProvider
	{
		bool IsNegativeButton { get; }
	}

	///////////////////////////////////////////

	public interface IBottomTextUIDataProvider
	{
		string BottomText { get; }
	}

	///////////////////////////////////////////

	public interface IButtonHeightDataProvider
	{
		/// <summary>
		/// Height is nested inside the interface, and its values rise with size, from Small 0 to
		/// Large 2.
		/// </summary>
		enum Height { Small = 0, Normal = 1, Large = 2 }
		Height ButtonHeight { get; }
	}
}
