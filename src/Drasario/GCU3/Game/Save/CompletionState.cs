namespace Drasario.GCU3.Game.Save
{
    /// <summary>
    /// List of completion states of a challenge
    /// </summary>
	public enum CompletionState
	{
		/// <summary>
		/// InProgress is zero, so a default value reads as in progress rather than NotStarted.
		/// </summary>
		InProgress,
		Completed,
		NotStarted
	}

}
