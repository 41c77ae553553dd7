/*
 * Singleton settings naming the big file layout streaming uses; BigFileTypeToUse always returns
 * Monolithic, never Shattered.
 */
using UnityEngine;
using Drasario.Common;

namespace Drasario.Streaming
{
    public class StreamingPreferencesSettings : TrueSingleton<StreamingPreferencesSettings>
    {
        public enum BigFileType
        {
            Shattered,
            Monolithic,
        }
        
        public BigFileType BigFileTypeToUse
        {
            get
            {
                return BigFileType.Monolithic;
            }
        }
    }
}
