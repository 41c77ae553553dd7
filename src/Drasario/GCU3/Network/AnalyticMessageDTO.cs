/*
 * Describes one analytics event: user, platform, event type, language and region strings, time and
 * session id as longs, and a list of typed property entries.
 */
using System;
using System.Collections.Generic;

namespace Drasario.GCU3.Network
{
    [Serializable]
    public class AnalyticMessageDTO<EventProperties>
    {
        public string user_id;
        public string platform;
        public string event_type;
        public string language;
        public string region;
        public long time;
        public long session_id;
        public List<EventProperties> event_properties;
    }
}
