/*
 * Keeps a panel on the first checkpoint visible until the hero crosses the race start. Initialize
 * targets the first checkpoint of the chrono's sequence. It subscribes to the hero's race module
 * for crossed markers, to the race mode's restart and, when present, to the record module's
 * ReadStopped; OnDestroy undoes each of these. Crossing a RaceStart marker hides the panel and a
 * restart shows it again. When the record module stops reading, the panel is set from whether the
 * hero has crossed the starting line. The target never moves past the first checkpoint.
 */
using System;
using UnityEngine;
using Drasario.Racing.Game;
using Drasario.GCU3.Race;
namespace Drasario.GCU3.UI
{
[Common.UseVisualElements]
public class StartingCheckpointARElement : ICheckpointARElement
{
Drasario.Racing.Markers.RaceChrono _raceChrono;
Drasario.Racing.Markers.IRaceMarker _currentRaceMarker;
Drasario.Game.UI.ARSystem.AROverlayElement _overlayElement;
Drasario.Racing.Game.RaceMode _raceMode;
Drasario.Racing.Actor.VehicleActor.IVehicleActorRaceModule _raceModule;
RaceModeRecordModule _recordModule;
Drasario.Racing.Racer.IRacer _hero;
[Header("UI")]
[SerializeField] GameObject _visibilityPanel;
protected virtual void OnDestroy()
{
_hero = null;
_raceChrono = null;
_currentRaceMarker = null;
_overlayElement = null;
if (_raceMode != null) {
_raceMode.RestartRace -= OnRaceRestarted;
_raceMode = null;
}
if (_raceModule != null) {
_raceModule.RaceMarkerCrossed -= OnMarkerCrossed;
_raceModule = null;
}
if (_recordModule != null) {
_recordModule.ReadStopped -= OnRewindFinished;
_recordModule = null;
}
}
public override void Initialize(Drasario.Racing.Markers.RaceChrono raceChrono, ICheckpointARTextModule checkpointText)
{
_hero = Race.GCU3RaceModeHelpers.TryRetrieveHero();
_raceModule = _hero.VehicleActor.RaceModule;
_raceChrono = raceChrono;
// An empty sequence returns after the race module is stored but before any subscription; removing
// a handler that was never added in OnDestroy has no effect.
if (_raceChrono.CheckpointSequence.Length == 0) {
Common.Logger.LogError(GetType().Name, "No Checkpoints");
return;
}
_currentRaceMarker = _raceChrono.CheckpointSequence[0];
UpdateOverlay(_currentRaceMarker);
_raceMode = BaseSceneSingleton<Core.Game.GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as Drasario.Racing.Game.RaceMode;
if (_raceMode != null) {
_raceMode.RestartRace += OnRaceRestarted;
}
_raceModule.RaceMarkerCrossed += OnMarkerCrossed;
// The record module is only looked up when the current game mode is a race mode.
if (_raceMode != null && ((Core.Game.IGameMode) _raceMode).TryGetFirstModuleOfType(out _recordModule)) {
_recordModule.ReadStopped += OnRewindFinished;
}
UpdateIsActive(true);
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
void UpdateOverlay(Drasario.Racing.Markers.IRaceMarker raceMarker)
{
if (_overlayElement != null && raceMarker != null) {
_overlayElement.SetTarget(raceMarker.transform);
}
}
/// <summary>
/// True only while the hero's progression has not yet crossed the starting line.
/// </summary>
private Boolean ShouldBeActive()
{
Drasario.Racing.Racer.RacerProgression progression = _hero.Progression;
return !progression.CrossedStartingLine;
}
private void UpdateIsActive(Boolean isActive)
{
_visibilityPanel.SetActive(isActive);
}
private void OnMarkerCrossed(object sender, Drasario.Racing.Markers.RaceMarkerCrossedEventArgs args)
{
// Every other marker type is ignored, so later checkpoints neither hide nor show the panel.
if (args.RaceMarker is not Drasario.Racing.Markers.RaceStart) {
return;
}
UpdateIsActive(false);
}
private void OnRewindFinished()
{
UpdateIsActive(ShouldBeActive());
}
/// <summary>
/// A restart retargets the overlay and shows the panel again, as the hero is back before the start line.
/// </summary>
private void OnRaceRestarted()
{
_currentRaceMarker = _raceChrono.CheckpointSequence[0];
UpdateOverlay(_currentRaceMarker);
UpdateIsActive(true);
}
}
}
