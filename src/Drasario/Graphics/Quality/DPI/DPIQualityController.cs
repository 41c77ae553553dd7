/*
 * Toggles one quality tag chosen by the screen's DPI: Register walks the threshold list in order
 * and toggles the tag of the first entry whose minimum the current DPI reaches.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Common.Quality;
using UnityEngine;

namespace Drasario.Graphics.Quality.DPI
{
    [UseVisualElements]
    public class DPIQualityController : QualityController
    {
        [Serializable]
        private struct DPITag
        {
            public int minimumDPI;
            public ContextualTag tag;
        }


        [SerializeField, Tooltip("Tags toggled for each threshold, sort from high to low.")] 
        private List<DPITag> _dpiTags = new List<DPITag>();


        public override void Register(QualityManager.TagToggledEventHandler tagToggledEventHandler)
        {
            // The cast truncates the reported value, e.g. 401.6 becomes 401.
            int dpi = (int) Screen.dpi;

            ContextualTag tag = null;
            
            if (dpi > 0) // Otherwise something went wrong with retrieving the value.
            {
                // The first match wins, so the list must go from high to low. With thresholds 400,
                // 250, 0 and a DPI of 300, 400 fails and the tag for 250 is used. If no threshold
                // matches, nothing is toggled.
                for (int i = 0; i < _dpiTags.Count; i++)
                {
                    if (dpi >= _dpiTags[i].minimumDPI)
                    {
                        tag = _dpiTags[i].tag;
                        break;
                    }
                }

                // A matched entry whose tag is missing or invalid is skipped without any log.
                if (tag != null && tag.IsValid())
                {
                    tagToggledEventHandler.Invoke(tag, this);
                }
            }
        }
    }
}
