using System.Threading.Tasks;

namespace Drasario.GCU3.UI.FullscreenDialogue
{
	/// <summary>
	/// Interface that allows us to check try to continue
	/// </summary>
	public interface IStageWaiter
	{
		/// <summary>
		/// Waiting for a specific state
		/// </summary>
		Task<StageContinuation> WaitStageEnd(System.Threading.CancellationToken cancellationToken);
	}

	/// <summary>
	/// Enum that defines to hold the dialogue
	/// or to advance to the next one.
	/// Prevent player spamming while audio or other
	/// condition are not yet fullfilled.
	/// </summary>
	public enum StageContinuation
	{
		/// <summary>
		/// Hold is zero, so a default value keeps the dialogue waiting.
		/// </summary>
		Hold,
		Advance,
	}
}
