/*
 * Server initialization step that completes at once and does no work.
 */
using System.Threading.Tasks;

namespace Drasario.GCU3.Network
{
	public static class GCU3OnlineInitialization
	{
		internal static Task ServerInitialization()
		{
			return Task.CompletedTask;
		}
	}
}
