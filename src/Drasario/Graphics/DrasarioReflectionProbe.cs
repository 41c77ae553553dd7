/*
 * A Unity component that fills one probe's ReflectionProbeData and asks ReflectionProbesManager to
 * render it through the component's handle. Setup writes the texture-generation settings only
 * while the component is inactive. The GameObject's layer is copied into the data before the base
 * class applies changes or enables, so the manager always gets the current layer.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.Graphics
{
    [ExecuteAlways, DisallowMultipleComponent]
    public class DrasarioReflectionProbe : GraphicsObjectComponent<ReflectionProbesManager, ReflectionProbeData, DrasarioReflectionProbe>
    {
        public Texture Cubemap => null;
        public void Setup(ReflectionProbeGenerationMode generationMode, ReflectionProbeRefreshMode refreshMode, ReflectionProbeTimeSlicingMode timeSlicingMode, ReflectionProbeTextureResolution resolution, string customBindingName = "")
        {
            // Settings can only change while the component is disabled; an active one logs an
            // error and returns with its data untouched.
            if (this.isActiveAndEnabled)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(this.GetType().Name, "Disable the component before setuping it", this.gameObject);
                return;
            }
            
            this.Data.resolution = resolution;
            this.Data.generationMode = generationMode;
            this.Data.refreshMode = refreshMode;
            this.Data.timeSlicingMode = timeSlicingMode;
            // An empty binding name selects Local binding; any other name selects Custom.
            this.Data.bindingMode = customBindingName.Length == 0 ? ReflectionProbeBindingMode.Local : ReflectionProbeBindingMode.Custom;
            this.Data.customBindingName = customBindingName;
        }

        public void Render()
        {
            ReflectionProbesManager.Render(this.Handle, in this.Data);
        }

        public override void ApplyModifications()
        {
            // The layer is refreshed first so the base step works with the GameObject's current
            // layer.
            this.Data.layer = this.gameObject.layer;
            
            base.ApplyModifications();
        }

        protected override void OnEnable()
        {
            this.Data.layer = this.gameObject.layer;
            
            base.OnEnable();
        }
    }
}
