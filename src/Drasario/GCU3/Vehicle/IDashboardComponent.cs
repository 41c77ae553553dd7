/*
 * A disposable dashboard part that is initialized with a director and updated with a delta time.
 */
using System;

namespace Drasario.GCU3.Vehicle
{
	public interface IDashboardComponent : IDisposable
	{
		bool HasUpdate { get; }
		void Initialize(DashboardDirector director);
		void OnUpdate(float deltatTime);
	}
}
