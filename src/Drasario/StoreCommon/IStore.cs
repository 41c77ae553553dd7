/*
 * Contract for a store that must be initialized asynchronously before use, and disposed
 * afterwards.
 */
using System;
using System.Threading.Tasks;
using Drasario.Common;

namespace Drasario.StoreCommon
{
	public interface IStore : IProjectProxy, IDisposable
	{
		bool IsInitialized { get; }

		Task Initialize();
	}
}
