namespace Drasario.Physics.Processable
{
    /// <summary>
    /// Marks the data a body's dynamics are processed from (DynamicsDataBlob).
    /// </summary>
    public interface IProcessableData
    {
    }
}
