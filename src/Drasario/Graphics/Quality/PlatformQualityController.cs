/*
 * Chooses one quality tag for the platform the game runs on and hands it to the quality manager on
 * registration. Register looks the tag up by a first-match scan of the inspector-set platform
 * list, falls back to the default tag when nothing matches, and passes it to the supplied handler
 * only when it is non-null and valid; otherwise no tag is toggled.
 */
using Drasario.Common;
using Drasario.Common.Quality;
using UnityEngine;
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Quality
{
    [UseVisualElements]
    public class PlatformQualityController : QualityController
    {
        /************************************************************
         *  Types
         */

        [Serializable]
        private struct PlatformTag
        {
            public RuntimePlatform platform;
            public ContextualTag tag;
        }

        
        /************************************************************
         *  Data
         */

        [Tooltip("Default tag.")]
        [SerializeField] private ContextualTag _defaultTag = null;
        [Tooltip("Tags toggled for each platform.")]
        [SerializeField] private List<PlatformTag> _platformTags = new List<PlatformTag>();

        /************************************************************
         *  Public Methods
         */

        public override void Register(QualityManager.TagToggledEventHandler tagToggledEventHandler)
        {
            RuntimePlatform platform = Application.platform;
            ContextualTag tag = GetAppropriateTag();

            // A null or invalid tag, such as a missing default, is skipped silently, not reported.
            if (tag != null && tag.IsValid())
            {
                tagToggledEventHandler(tag, this);
            }
        }

        /************************************************************
         *  Private Methods
         */

        private ContextualTag GetAppropriateTag()
        {
            int count = _platformTags.Count;
            RuntimePlatform currentPlatform = Application.platform;
            // Entries are scanned in list order, so a platform listed twice with tags A then B
            // always yields A.
            for (int index = 0; index < count; ++index)
            {
                PlatformTag platformTag = _platformTags[index];
                if (platformTag.platform == currentPlatform)
                {
                    return platformTag.tag;
                }
            }

            // Reached on an empty list or when no entry matches; this may be null, which Register
            // then ignores.
            return _defaultTag;
        }
    }
}
