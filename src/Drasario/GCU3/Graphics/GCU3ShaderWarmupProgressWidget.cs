/*
 * Shows shader warmup progress as a whole percent in a localized label while
 * GCU3ShaderWarmupManager reports a warmup. Once none is running, it deactivates its game object
 * and raises ElementActivationChanged with false.
 */
using System;
using Drasario.Core.UI;
using Drasario.Graphics.Quality;
using Drasario.GCU3.UI;
using UnityEngine;

namespace Drasario.GCU3.Graphics
{
    public class GCU3ShaderWarmupProgressWidget : MonoBehaviour, ICanvasActivationElement
    {        
        public const string PROGRESS_RESERVED_STRING = "%%shaderProgress%%";
        
        [SerializeField] private Drasario.Core.UI.LocalizedTextMeshPro _text = null;

        private Action<ICanvasActivationElement, bool>             _elementActivationChangedEvent;

        /// <summary>Last shown whole percent, so the label text is only rewritten when the value changes.</summary>
        private int _shownPercent = -1;
        
        public event Action<ICanvasActivationElement, bool> ElementActivationChanged
        {
            // Removing before adding keeps a handler from being subscribed twice.
            add
            {
                _elementActivationChangedEvent -= value;
                _elementActivationChangedEvent += value;
            }

            remove
            {
                _elementActivationChangedEvent -= value;
            }
        }
        
        private void Update()
        {
            if (!GCU3ShaderWarmupManager.IsWarmingUp)
            {
                // Once inactive, Update stops running, so the widget stays hidden until something
                // else reactivates it.
                gameObject.SetActive(false);
                _elementActivationChangedEvent?.Invoke(this, false);
                return;
            }
    
            // Floors the progress, so 0.257 shows 25 and 100 appears only when every state is
            // warmed.
            int percent = Mathf.FloorToInt(GCU3ShaderWarmupManager.WarmupProgress * 100f);
            if (percent != _shownPercent)
            {
                _shownPercent = percent;
                // Fills the reserved placeholder in the localized text with the new number.
                _text.AddReplacementString(PROGRESS_RESERVED_STRING, percent.ToString());
            }
        }

        private void OnDestroy()
        {
            // Drops all subscribers so the destroyed widget keeps no references to them.
            _elementActivationChangedEvent = null;
        }
    }
}
