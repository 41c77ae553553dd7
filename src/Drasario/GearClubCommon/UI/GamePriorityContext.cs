/*
 * Game moments with explicit values 0 to 13; Count is 14, one past the last real member.
 */
namespace Drasario.GearClubCommon.UI
{
	public enum GamePriorityContext
	{
		None = 0,
		MapBegin = 1,
		ShopBegin = 2,
		ShopJobBegin = 3,
		RaceBeforeIntro = 4,
		RaceLeaderboard = 5,
		CarDealerBegin = 6,
		MapButtonRace = 7,
		ShopJobEnd = 8,
		CarDealerBuyCar = 9,
		ShopCarEventButtonRace = 10,
		EndRaceRecompete = 11,
		MapOpenEvent = 12,
		MainMenuBegin = 13,
		Count = 14
	}
}
