using System.Collections.Generic;
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.Common.Quality.Debug;
using UnityEngine;

namespace Drasario.Graphics.Quality
{
    /// <summary>
    /// Chooses a quality tag from system RAM, using a list of thresholds kept in descending order.
    /// </summary>
    [UseVisualElements]
    public class RAMQualityController : QualityController
    {
        public override void Register(QualityManager.TagToggledEventHandler tagToggledEventHandler)
        {
            // This is system memory, not graphics memory, even though the parameter below is named
            // graphicsMemoryInMB.
            int RAMInMegaBytes = RetrieveRAMInMegaBytes();
            ContextualTag appropriateTag = GetAppropriateTag(RAMInMegaBytes);

            QualityManagerLogger.Log($"Chosen tag : {appropriateTag}. Approximate amount of system memory : {SystemInfo.systemMemorySize} MB. Approximate amount of graphics memory : {SystemInfo.graphicsMemorySize} MB", LogType.Log, this);
            // If no threshold matches, nothing is toggled and only the log line is written.
            if (appropriateTag != null)
            {
                tagToggledEventHandler(appropriateTag, this);
            }
        }

        /// <summary>
        /// Retrieve approximate RAM value in MegaBytes.
        /// </summary>
        /// <returns></returns>
        private int RetrieveRAMInMegaBytes()
        {
            // Approximate amount of system memory in MB.
            return SystemInfo.systemMemorySize;
        }

        /// <summary>
        /// Try to get the right Tag for this device's RAM value, regarding all thresholds' values.
        /// Thresholds' values should be from higher RAM to lower RAM.
        /// Picks the tag of the first threshold that matches.
        /// If none match, returns null.
        /// </summary>
        private ContextualTag GetAppropriateTag(int graphicsMemoryInMB)
        {
            // The first valid threshold wins. In a descending list [4096, 2048, 1024], a device
            // with 3000 MB gets the 2048 tag. If the list is out of order, a lower tag can shadow
            // a higher one.
            foreach (RAMQualityThreshold threshold in _thresholds)
            {
                if (threshold.IsValid(graphicsMemoryInMB))
                {
                    return threshold.Tag;
                }
            }
            return null;
        }

        [SerializeField]
        [Tooltip("RAM Thresholds, from most RAM to least RAM.")]
        private List<RAMQualityThreshold> _thresholds = new List<RAMQualityThreshold>();
    }
}
