/*
 * Builds addressable scene paths for one track quality level by appending its serialized suffix to
 * a raw path.
 */
using Drasario.Common.Quality;
using UnityEngine;
using System.Text;

namespace Drasario.Racing.Quality
{
    public class TrackQuality : Common.Quality.Quality
    {
        [SerializeField]
        private string _sceneSuffix = "";

        private StringBuilder _builder = new StringBuilder();

        public string ComputeAddressablePath(string rawPath)
        {
            // The builder is reused across calls, so it is cleared first; with suffix "_low",
            // "Track01" yields "Track01_low".
            _builder.Clear();
            _builder.AppendFormat("{0}{1}", rawPath, _sceneSuffix);
            return _builder.ToString();
        }
    }
}
