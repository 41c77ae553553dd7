/*
 * Versioned save data that stores a single flag: whether the MyDorvolia window has been shown.
 * Marking it viewed sets the flag, Reset clears it, and serialization writes it under its field
 * name.
 */
using Drasario.Game.Save;
using Drasario.Serialization;
using static Drasario.GCU3.MyDorvolia.MyDorvoliaSaveVersions;

namespace Drasario.GCU3.MyDorvolia
{
    internal sealed class MyDorvoliaSaveData : IVersionnedSaveData<MyDorvoliaSaveVersions>
    {
        bool _hasDisplayedMyDorvoliaWindow = false;
        internal bool HasDisplayedMyDorvoliaWindow => _hasDisplayedMyDorvoliaWindow;
        internal void MarkMyDorvoliaWindowViewed()
        {
            _hasDisplayedMyDorvoliaWindow = true;
        }

        public override void Reset()
        {
            _hasDisplayedMyDorvoliaWindow = false;
        }

        protected override void SerializeVersionned(ISerializer serializer, MyDorvoliaSaveVersions serializedVersion)
        {
            // The version argument is ignored, so every version reads and writes the same single
            // field.
            serializer.Serialize(ref _hasDisplayedMyDorvoliaWindow, nameof(_hasDisplayedMyDorvoliaWindow));
        }

    }
}
