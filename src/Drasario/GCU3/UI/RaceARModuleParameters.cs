/*
 * Inspector-set settings for the race AR module, exposed as read-only properties. They cover a
 * global switch, an intro switch, a display mode, checkpoint element models and a racer switch.
 */
using System;
using UnityEngine;
using Drasario.Core.Game;
using Drasario.Game.UI.ARSystem;
namespace Drasario.GCU3.UI
{
public class RaceARModuleParameters : IGameModeModuleParameters
{
[Header("General")]
[SerializeField] Boolean _arEnable = true;
[SerializeField] Boolean _arEnabledDuringIntro;
[SerializeField] ARDisplayMode _displayMode;
[Header("Checkpoints")]
[SerializeField] Boolean _checkpointAREnabled = true;
/// <summary>
/// Element components serving as models for the start, regular and finish checkpoint overlays.
/// </summary>
[SerializeField] StartingCheckpointARElement _startCheckpointElementModel;
[SerializeField] CheckpointARElement _checkpointElementModel;
[SerializeField] CheckpointARElement _checkpointFinishElementModel;
[Header("Racers")]
[SerializeField] Boolean _racerAREnabled = true;
public Boolean AREnabled => _arEnable;
public Boolean AREnabledDuringIntro => _arEnabledDuringIntro;
public ARDisplayMode DisplayMode => _displayMode;
public Boolean CheckpointAREnabled => _checkpointAREnabled;
public StartingCheckpointARElement StartCheckpointElementModel => _startCheckpointElementModel;
public CheckpointARElement CheckpointElementModel => _checkpointElementModel;
public CheckpointARElement CheckpointFinishElementModel => _checkpointFinishElementModel;
public Boolean RacersAREnabled => _racerAREnabled;
}
}
