namespace Drasario.GCU3.Game.Engineers.States
{
    /// <summary>
    /// Marks the engineer states in which the engineer is driven by its point of interest
    /// (working at it, resting at it, leaving it).
    /// </summary>
    public interface IControlledByPOIEngineerFSMState
    {
    }
}
