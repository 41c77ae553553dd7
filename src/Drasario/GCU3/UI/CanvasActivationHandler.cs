/*
 * Shows or hides a Canvas depending on whether any of a configured set of elements is currently
 * active. Awake takes the ICanvasActivationElement component from each listed GameObject,
 * subscribes to its activation event and registers it in a Preventer of keepers.
 * OnElementActivationChanged adds or removes the reporting element and changes the canvas only
 * when the keeper set switches between empty and non-empty. The serialized mode decides whether
 * that change deactivates the canvas's GameObject or only the Canvas component. OnDestroy
 * unsubscribes every element and deletes the preventer.
 */
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class CanvasActivationHandler : MonoBehaviour
    {
        /// <summary>
        /// Chooses how the canvas is hidden: GameObject deactivates the canvas's whole GameObject,
        /// and Component only toggles the Canvas component's enabled flag.
        /// </summary>
        public enum DisableMode
        {
            GameObject,
            Component
        }
        
        #region Serialized Properties

        /// <summary>
        /// Scanned once in Awake; null entries and objects without an ICanvasActivationElement
        /// component are skipped.
        /// </summary>
        [SerializeField] private List<GameObject> _canvasActivationElementGameObjectsList = new List<GameObject>();
        
        [SerializeField] private Canvas _canvas;
        [SerializeField] private DisableMode _disableCanvasMode;
        
        #endregion

        #region Private properties

        private List<ICanvasActivationElement> _canvasActivationElementsList = new List<ICanvasActivationElement>();
        
        /// <summary>
        /// Holds the elements currently keeping the canvas visible; the canvas is shown while this
        /// set is non-empty.
        /// </summary>
        private Preventer<ICanvasActivationElement> _elementActivationKeepers = new Preventer<ICanvasActivationElement>();

        #endregion
        
        #region MonoBehaviour context

        private void Awake()
        {
            int inputVisualsCount = _canvasActivationElementGameObjectsList.Count;
            for (int i = 0; i < inputVisualsCount; i++)
            {
                GameObject inputVisual = _canvasActivationElementGameObjectsList[i];
                if (inputVisual == null)
                {
                    continue;
                }

                // GetComponent with an interface type returns a component on this object that
                // implements it, or null if there is none.
                ICanvasActivationElement events = inputVisual.GetComponent<ICanvasActivationElement>();
                if (events != null)
                {
                    _canvasActivationElementsList.Add(events);
                    // Each found element starts registered, so it counts as active until it
                    // reports a deactivation.
                    _elementActivationKeepers.Add(events);
                    events.ElementActivationChanged += OnElementActivationChanged;
                }
            }
        }

        private void OnDestroy()
        {
            if (_canvasActivationElementsList != null)
            {
                int inputVisualEventsCount = _canvasActivationElementsList.Count;
                for (int i = 0; i < inputVisualEventsCount; i++)
                {
                    ICanvasActivationElement inputVisualEvents = _canvasActivationElementsList[i];
                    if (inputVisualEvents == null)
                    {
                        continue;
                    }
                    inputVisualEvents.ElementActivationChanged -= OnElementActivationChanged;
                }
                _canvasActivationElementsList.Clear();
            }

            _elementActivationKeepers?.Delete();
        }

        #endregion

        #region Event context

        private void OnElementActivationChanged(ICanvasActivationElement element, bool activated)
        {
            // Emptiness is read before and after the change so the canvas is touched only on a
            // transition: with keepers {A, B}, B deactivating leaves {A} and nothing happens; A
            // deactivating next empties the set and hides the canvas.
            bool wasEmpty = _elementActivationKeepers.IsEmpty(); 
            if (activated)
            {
                _elementActivationKeepers.Add(element);
            }
            else
            {
                _elementActivationKeepers.Remove(element);
            }

            bool isEmpty = _elementActivationKeepers.IsEmpty();
            if (wasEmpty != isEmpty)
            {
                if (_disableCanvasMode == DisableMode.GameObject)
                {
                    // Deactivating the GameObject also deactivates its children and stops their
                    // scripts' updates.
                    _canvas.gameObject.SetActive(!isEmpty);
                }
                else if (_disableCanvasMode == DisableMode.Component)
                {
                    // Keeps the GameObject and its scripts active and only stops the Canvas from
                    // drawing.
                    _canvas.enabled = !isEmpty;
                }
                else
                {
                    // Reached only for an enum value outside the two named modes; the canvas is
                    // left unchanged.
                    IDrasarioLogger.LogError<GCU3Tags.UI>($"Unkow mode {_disableCanvasMode.ToString()}");
                }
            }
        }

        #endregion
    }
}
