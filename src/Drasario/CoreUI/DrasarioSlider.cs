/*
 * Slider that raises an extra UnityEvent when a pointer drag or a move event actually changes its
 * value. Each override saves m_Value, runs the base handling and invokes its event only if the
 * value differs. A drag held at the maximum therefore fires nothing.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    [AddComponentMenu("UI/Drasario/Slider")]
    public class DrasarioSlider : Slider, IDrasarioControl
    {
        [SerializeField] private UnityEvent _onValueChangedAfterDrag = new UnityEvent();
        [SerializeField] private UnityEvent _onValueChangedAfterMove = new UnityEvent();

        //-------------------------------------------------------------------------------------------------
        public override void OnDrag(UnityEngine.EventSystems.PointerEventData eventData)
        {
            float currentValue = m_Value;
            base.OnDrag(eventData);

            if ( currentValue != m_Value )
            {
                _onValueChangedAfterDrag?.Invoke();
            }
        }
        
        //-------------------------------------------------------------------------------------------------
        public override void OnMove(UnityEngine.EventSystems.AxisEventData eventData)
        {
            float currentValue = m_Value;
            // A move that leaves m_Value unchanged, such as one along the other axis, fires no
            // event.
            base.OnMove(eventData);
            
            
            if ( currentValue != m_Value )
            {
                _onValueChangedAfterMove?.Invoke();
            }
        }
    }
}
