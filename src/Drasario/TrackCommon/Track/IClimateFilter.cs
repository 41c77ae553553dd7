/*
 * Filter settings built from climate names (one included, several included, several excluded),
 * four time-of-day flags, and sun azimuth and elevation integers each paired with an enable flag;
 * Try acts on them.
 */
using System.Collections.Generic;
namespace Drasario.TrackCommon.Track
{
    public interface IClimateFilter
    {
        string IncludeClimate { get; set; }
        List<string> IncludesClimates { get; set; }
        List<string> ExcludeClimates { get; set; }

        bool Morning { get; set; }
        bool Midday { get; set; }
        bool Evening { get; set; }
        bool Night { get; set; }

        bool EnableSunAzimuth { get; set; }
        int SunAzimuth { get; set; }
        bool EnableSunElevation { get; set; }
        int SunElevation { get; set; }

        void Try();
    }
}
