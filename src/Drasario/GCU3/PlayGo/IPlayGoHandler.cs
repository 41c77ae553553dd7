/*
 * A deletable handler with async initialize and terminate calls returning bools, plus progress and
 * finish queries.
 */
using System.Threading.Tasks;
using Drasario.Common;

namespace Drasario.GCU3.PlayGo
{
	public interface IPlayGoHandler : IDeletable
	{
		Task<bool> Terminate();
		Task<bool> Initialize();
		void Update();
		Task UpdateInfo();
		float GetProgress();
		bool IsFinished();
	}
}
