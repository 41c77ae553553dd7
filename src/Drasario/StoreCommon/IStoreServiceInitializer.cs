/*
 * Asynchronously produces one store service; StoreInitializer treats a null result as unsupported.
 */
using System.Threading.Tasks;

namespace Drasario.StoreCommon
{
	public interface IStoreServiceInitializer
	{
		Task<IStoreService> Process();
	}
}
