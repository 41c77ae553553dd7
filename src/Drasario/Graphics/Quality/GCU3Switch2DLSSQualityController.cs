/*
 * A quality controller for the Switch 2 DLSS path. Register stores the manager's tag-toggle
 * handler, and OnDestroy drops it; the controller also serializes a night tag.
 */
using Drasario.Common;
using Drasario.Common.Quality;
using UnityEngine;

namespace Drasario.Graphics.Quality
{
    [UseVisualElements]
    public class GCU3Switch2DLSSQualityController : QualityController
    {
        [SerializeField] private ContextualTag _nightTag;

        /// <summary>
        /// Null before Register is called and after OnDestroy.
        /// </summary>
        private QualityManager.TagToggledEventHandler _tagToggledEventHandler;

        public override void Register(QualityManager.TagToggledEventHandler tagToggledEventHandler)
        {
            _tagToggledEventHandler = tagToggledEventHandler;
        }

        void OnDestroy()
        {
            _tagToggledEventHandler = null;
        }
    }
}
