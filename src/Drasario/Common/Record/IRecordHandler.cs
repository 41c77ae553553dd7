/*
 * A byte-backed Paused, Running or Finished state, plus a serializable, deletable record handler
 * driven by Run, Pause, Resume, Stop and Execute with a delta time.
 */
using Drasario.Serialization;

namespace Drasario.Common.Record
{
    public enum RecordHandlerState : byte
    {
        Paused,
        Running,
        Finished
    }

    public interface IRecordHandler : ISerializable, IDeletable
    {
        RecordHandlerState State { get; }
        void Run();
        void Pause();
        void Resume();
        void Stop();
        bool Execute(float deltaTime);
    }
}
