/*
 * Holds fixed conversion factors between dollars, gold, tickets and real money, and from seconds
 * to dollars or gold, as shared static read-only floats.
 */
using Drasario.Common;

namespace GTSPlayer.Operations
{
	public static class Constants
	{
		public static readonly float DollarToGold = 0.01f;
		public static readonly float TicketToGold = 1.0f;
		public static readonly float GoldToReal = 0.01f;
		public static readonly float GoldToTicket = 1.0f;

		public static readonly float SecondToDollar = 2.0f;
		public static readonly float SecondToGold = 0.1f;
	}
}
