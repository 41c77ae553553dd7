/*
 * Project-level settings inheriting every preference unchanged, including the Monolithic layout.
 */
using UnityEngine;
using Drasario.Common;

using static Drasario.Streaming.StreamingPreferencesSettings;

namespace Drasario.Streaming
{
    public class StreamingProjectSettings : StreamingPreferencesSettings
    {
    }
}
