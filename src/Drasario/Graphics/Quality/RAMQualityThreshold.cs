using System;
using Drasario.Common.Quality;
using UnityEngine;

namespace Drasario.Graphics.Quality
{
    /// <summary>
    /// Define a threshold for in MegaBytes RAM.
    /// Enable a ContextualTag if RAM >= _thresholdInMB.
    /// Thresholds value have to be descending (higher threshold value to lower threshold value) in a list for the RAMQualityController to work.
    /// </summary>
    [Serializable]
    public class RAMQualityThreshold
    {
        public ContextualTag Tag => _tag;

        /// <summary>
        /// Check if device's RAM is valid for this threshold.
        /// </summary>
        /// <param name="deviceRAMInMB"> Device's RAM in MegaBytes. </param>
        /// <returns>Whether the threshold is valid compared to that device's RAM.</returns>
        public bool IsValid(int deviceRAMInMB) => deviceRAMInMB >= _thresholdInMB && _tag.IsValid();
        
        /// <summary>
        /// The comparison is inclusive, so a device with exactly 1024 MB passes the default
        /// threshold.
        /// </summary>
        [SerializeField]
        [Tooltip("RAM threshold in MegaBytes")]
        private int _thresholdInMB = 1024;
        [SerializeField]
        [Tooltip("Active tag if device's RAM >= ThresholdInMB")]
        private ContextualTag _tag = new ContextualTag();
    }
}
