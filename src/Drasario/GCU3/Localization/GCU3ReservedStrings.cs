namespace Drasario.GCU3.Localization
{
	public static class GCU3ReservedStrings
	{
		/// <summary>
		/// Reserved key for [MAX_CARS_INSHOP] variable that will be replaced by the shop's car inside the vehicle number
		/// </summary>
		public const string MAX_CARS_INSHOP = "%%maxCar%%";
		
		/// <summary>
		/// [WORKSHOP_NAME] variable that will be replaced by the current selected shop
		/// </summary>
		public const string WORKSHOP_NAME = "%%workshopName%%";
	}
}
