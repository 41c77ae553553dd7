/*
 * A serializable, versioned, deletable step with settable time and delta time, plus initialization
 * and a check for it.
 */
using Drasario.Serialization;

namespace Drasario.Common.Record
{
    public interface IStep : ISerializable, IVersionable, IDeletable
    {
        float Time { set; get; }
        float DeltaTime { set; get; }

        void Initialize();
        bool IsInitialized();
    }
}
