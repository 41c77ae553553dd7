/*
 * Renders one breadcrumb icon whose look follows a BreadcrumbState. Current and Incoming each set
 * the sprite switcher, size and image colour, while Validated only raises a serialized UnityEvent.
 */
using UnityEngine;
using UnityEngine.Events;
using Drasario.CoreUI;
namespace Drasario.GCU3.UI
{
public sealed class CheckpointBreadcrumb : MonoBehaviour
{
[SerializeField]
private DrasarioImage _image;
[Tooltip("This color is used when the breadcrumb is in a \"Current checkpoint\" state.")]
[SerializeField]
private Color _colorCurrentCheckpoint = Color.white;
[Tooltip("This color is used when the breadcrumb is in a \"Checkpoint incoming\" state.")]
[SerializeField]
private Color _colorIncomingCheckpoint = Color.white;
[Tooltip("This sprite switcher will switch between the sprite for the current checkpoint and the normal sprite. The current checkpoint is supposed to for the ON state.")]
[SerializeField]
private SpriteSwitcher _spriteSwitcher;
[SerializeField]
private RectTransform _rectTransform;
[Tooltip("This setting manages the size of the breadcrumb for the Current, Validated and Failed state")]
[SerializeField]
private Vector2 _normalSize;
[Tooltip("This setting manages the size of the breadcrumb when it displays an incoming checkpoint")]
[SerializeField]
private Vector2 _incomingSize;
[Space(10)]
[SerializeField]
private UnityEvent _onValidatedEvent;
public void Init(BreadcrumbState initialState)
{
SwitchState(initialState);
}
public void SwitchState(BreadcrumbState newState)
{
switch (newState) {
case BreadcrumbState.Current:
((Core.ISwitcher) _spriteSwitcher).Switch(true);
_rectTransform.sizeDelta = _normalSize;
_image.color = _colorCurrentCheckpoint;
break;
case BreadcrumbState.Incoming:
((Core.ISwitcher) _spriteSwitcher).Switch(false);
_rectTransform.sizeDelta = _incomingSize;
_image.color = _colorIncomingCheckpoint;
break;
// Validated changes nothing itself, so a breadcrumb leaving Current keeps its normal size, current
// colour and switched-on sprite unless listeners of the event change them.
case BreadcrumbState.Validated:
_onValidatedEvent?.Invoke();
break;
// Any other state is only logged and leaves the look unchanged.
default:
Common.IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"Unkown state {newState}");
break;
}
}
}
}
