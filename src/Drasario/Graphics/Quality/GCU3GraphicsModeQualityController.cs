/*
 * A quality controller for graphics modes that keeps the tag-toggle handler the quality manager
 * passes to Register, and drops that handler and the save-data reference when destroyed. It
 * serializes one contextual tag for each mode: performance, balanced, quality and battery life.
 */
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.GCU3.Game.Save;
using Drasario.Graphics;
using UnityEngine;

namespace Drasario.Graphics.Quality
{
    [UseVisualElements]
    public class GCU3GraphicsModeQualityController : QualityController
    {
        [SerializeField] private ContextualTag _performanceModeTag;
        [SerializeField] private ContextualTag _balancedModeTag;
        [SerializeField] private ContextualTag _qualityModeTag;
        [SerializeField] private ContextualTag _batteryLifeTag;

        /// <summary>
        /// This handler is set only by Register and is null both before that call and after
        /// OnDestroy.
        /// </summary>
        private QualityManager.TagToggledEventHandler _tagToggledEventHandler;
        private GCU3GraphicsSaveData _graphicsSaveData;

        public override void Register(QualityManager.TagToggledEventHandler tagToggledEventHandler)
        {
            _tagToggledEventHandler = tagToggledEventHandler;
        }

        void OnDestroy()
        {
            _tagToggledEventHandler = null;
            _graphicsSaveData = null;
        }
    }
}
