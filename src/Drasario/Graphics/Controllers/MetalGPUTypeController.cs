/*
 * Quality controller that holds serialized low-power and high-power tags but toggles no tag when
 * registered.
 */
using Drasario.Common;
using Drasario.Common.Quality;
using UnityEngine;

namespace Drasario.Graphics.Controllers
{
    [UseVisualElements]
    public class MetalGPUTypeController : QualityController
    {
        [SerializeField] protected ContextualTag _lowPowerTag = new ContextualTag();
        [SerializeField] protected ContextualTag _highPowerTag = new ContextualTag();
        
        private const string dllPath = "MetalGPUTypePlugin";
        
        public override void Register(QualityManager.TagToggledEventHandler tagToggledEventHandler) { }

        protected static bool IsLowPowerGPUDevice()
        {
            return false; 
        }
    }
}
