/*
 * Drives an AR overlay that points at the hero's next race marker and labels it as checkpoint,
 * next lap or finish. Initialize finds the hero, targets the first checkpoint of the chrono's
 * sequence, and subscribes to restart and to the static next-marker event. Each event for the hero
 * retargets the overlay and its fading component. It also picks a marker type that, through the
 * three manage flags, shows or hides the visibility panel. While active, Update asks the optional
 * text module each frame for the info text and background colour.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Drasario.Racing.Game;
using Drasario.Racing.Markers;
using Drasario.GCU3.Race;
using Drasario.Vehicle;
namespace Drasario.GCU3.UI
{
[Common.UseVisualElements]
public class CheckpointARElement : ICheckpointARElement
{
public enum MarkerType
{
Checkpoint,
Finish,
NextLap,
}
/// <summary>
/// Each flag decides whether the element is visible while the current marker is of that type;
/// ShouldBeActive reads them.
/// </summary>
[SerializeField] bool _manageCheckpoint = true;
[SerializeField] bool _manageNextLap = true;
[SerializeField] bool _manageFinish = true;
[Header("UI")]
[SerializeField] TextMeshProUGUI _infoText;
[SerializeField] TextMeshProUGUI _markerTypeText;
[SerializeField] Image _infoImageBackground;
[SerializeField] CheckpointOverlayFadingComponent _fadingComponent;
[SerializeField] GameObject _visibilityPanel;
[Header("Localized Strings")]
[SerializeField] Core.Localization.LocalizedString _checkpointLocalizedString;
[SerializeField] Core.Localization.LocalizedString _finishLocalizedString;
[SerializeField] Core.Localization.LocalizedString _nextLapLocalizedString;
Drasario.Racing.Markers.RaceChrono _raceChrono;
Drasario.Racing.Markers.IRaceMarker _currentRaceMarker;
Drasario.Game.UI.ARSystem.AROverlayElement _overlayElement;
Drasario.Racing.Game.RaceMode _raceMode;
ICheckpointARTextModule _checkpointText;
Drasario.Racing.Racer.IRacer _hero;
Int32 _lapCount;
Color _infoColor;
String _infoString = string.Empty;
/// <summary>
/// Starts visible with the default Checkpoint type until the first marker event calls
/// UpdateIsActive.
/// </summary>
Boolean _isActive = true;
MarkerType _currentMarkerType;
protected Drasario.Racing.Markers.IRaceMarker CurrentRaceMarker => _currentRaceMarker;
protected Drasario.Racing.Racer.IRacer Hero => _hero;
protected Boolean IsActive => _isActive;
protected MarkerType CurrentMarkerType => _currentMarkerType;
private void OnNewMarker(Drasario.Racing.Markers.IRaceMarker marker, Boolean startAsCheckpoint, Drasario.Racing.Racer.RacerLapData data)
{
if (data.racer != _hero) {
return;
}
// The modulo folds any marker index into the sequence's range: with 5 checkpoints, index 7 selects
// entry 2.
Int32 index = data.markerIndex % _raceChrono.CheckpointSequence.Length;
Drasario.Racing.Markers.IRaceMarker newCheckpoint = _raceChrono.CheckpointSequence[index];
if (newCheckpoint == null) {
return;
}
// The type comes from the marker argument, while the target comes from the sequence entry. With 3
// laps, a non-checkpoint marker gives NextLap for lap numbers 0 and 1 and Finish for 2. Without a
// race mode _lapCount stays 0, so such markers give Finish for any lap number of zero or more.
if (marker is Drasario.Racing.Markers.RaceCheckpoint) {
SetCheckpointType();
} else if (startAsCheckpoint) {
SetCheckpointType();
} else if (data.lapNumber < _lapCount - 1) {
SetNextLapType();
} else {
SetFinishType();
}
_currentRaceMarker = newCheckpoint;
UpdateOverlay(_currentRaceMarker);
}
private void OnRaceRestarted()
{
_currentRaceMarker = _raceChrono.CheckpointSequence[0];
UpdateOverlay(_currentRaceMarker);
}
public override void Initialize(Drasario.Racing.Markers.RaceChrono raceChrono, ICheckpointARTextModule checkpointText)
{
_hero = Race.GCU3RaceModeHelpers.TryRetrieveHero();
if (_hero == null) {
Common.Logger.LogError(GetType().Name, "No Hero");
return;
}
_raceChrono = raceChrono;
_checkpointText = checkpointText;
// An empty sequence stops setup before any subscription and leaves the marker null, so Update and
// UpdateOverlay stay idle.
if (_raceChrono.CheckpointSequence.Length == 0) {
Common.Logger.LogError(GetType().Name, "No Checkpoints");
return;
}
_currentRaceMarker = _raceChrono.CheckpointSequence[0];
UpdateOverlay(_currentRaceMarker);
_raceMode = BaseSceneSingleton<Core.Game.GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as Drasario.Racing.Game.RaceMode;
if (_raceMode != null) {
_raceMode.RestartRace += OnRaceRestarted;
_lapCount = _raceMode.GetLapCount();
}
Drasario.Racing.Racer.RacerProgression.ActivateNextMarkerEvent += OnNewMarker;
// Without a text module Update never writes the info text, so it and its background are hidden.
if (_checkpointText == null) {
_infoText.gameObject.SetActive(false);
_infoImageBackground.gameObject.SetActive(false);
}
}
protected virtual void OnDestroy()
{
_hero = null;
_raceChrono = null;
_currentRaceMarker = null;
_overlayElement = null;
_checkpointText = null;
if (_raceMode != null) {
_raceMode.RestartRace -= OnRaceRestarted;
_raceMode = null;
}
Drasario.Racing.Racer.RacerProgression.ActivateNextMarkerEvent -= OnNewMarker;
}
protected virtual void Update()
{
// Text and colour are refetched every frame through ref parameters into the same two fields;
// SetAllDirty makes the text component rebuild with the new string.
if (_isActive && _checkpointText != null && _currentRaceMarker != null && _hero != null) {
_checkpointText.GetInfoTextAndColor(_currentRaceMarker, _currentMarkerType, ref _infoString, ref _infoColor);
_infoText.text = _infoString;
_infoText.SetAllDirty();
_infoImageBackground.color = _infoColor;
}
}
public override void SetOverlayElement(Drasario.Game.UI.ARSystem.AROverlayElement overlayElement)
{
_overlayElement = overlayElement;
}
public override RectTransform GetUI()
{
return GetComponent<RectTransform>();
}
public override Transform GetTargetTransform()
{
if (_currentRaceMarker == null) {
return null;
}
return _currentRaceMarker.transform;
}
/// <summary>
/// Does nothing until SetOverlayElement has supplied an overlay. A marker chosen before that is
/// still returned by GetTargetTransform but is not pushed to the overlay or the fading component.
/// </summary>
void UpdateOverlay(Drasario.Racing.Markers.IRaceMarker raceMarker)
{
if (_overlayElement != null && raceMarker != null) {
_overlayElement.SetTarget(raceMarker.transform);
_fadingComponent.SetCheckpoint(raceMarker);
}
}
private void SetCheckpointType()
{
_currentMarkerType = MarkerType.Checkpoint;
UpdateIsActive();
}
private void SetFinishType()
{
_currentMarkerType = MarkerType.Finish;
UpdateIsActive();
}
private void SetNextLapType()
{
_currentMarkerType = MarkerType.NextLap;
UpdateIsActive();
}
/// <summary>
/// Any value outside the three known types hides the element.
/// </summary>
private Boolean ShouldBeActive(MarkerType currentMarkerType)
{
switch (currentMarkerType) {
case MarkerType.Checkpoint:
return _manageCheckpoint;
case MarkerType.NextLap:
return _manageNextLap;
case MarkerType.Finish:
return _manageFinish;
default:
return false;
}
}
private void UpdateIsActive()
{
_isActive = ShouldBeActive(_currentMarkerType);
_visibilityPanel.SetActive(_isActive);
}
}
}
