/*
 * Shows one breadcrumb per race checkpoint and moves a "current" highlight along them as
 * checkpoints are passed. Initialize builds the row under a layout group. It then subscribes to
 * the static checkpoint and new-lap events and to the race mode's restart, and applies the restart
 * state once. OnDestroy removes those subscriptions. Both progression events feed the same
 * handler, which validates the previously current breadcrumb and highlights the one at the crossed
 * marker index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Drasario.Racing.Markers;
using Drasario.Racing.Game;
namespace Drasario.GCU3.UI
{
[Common.UseVisualElements]
public class BreadcrumbViewComponent : MonoBehaviour, Drasario.Racing.Race.UI.IRacerViewComponent
{
[SerializeField] CheckpointBreadcrumb _breadCrumbPrefab;
[SerializeField] HorizontalLayoutGroup _breadcrumbsLayoutGroup;
private List<CheckpointBreadcrumb> _breadcrumbs;
private Int32 _currentCheckpointIndex;
private Boolean _disableLayoutGroupNextUpdate;
private Drasario.Racing.Game.RaceMode _raceMode;
public void Initialize(Drasario.Racing.Racer.RacerView racerView)
{
Int32 checkpointCount;
if (!Race.GCU3RaceModeHelpers.TryGetCheckpointsCount(out checkpointCount)) {
Debug.LogError("Can't find the checkpoint count !");
return;
}
InitBreadcrumbs(checkpointCount);
// New laps and checkpoints are handled alike: only the marker index of the lap data is read, and
// it is used as-is.
Drasario.Racing.Racer.RacerProgression.CheckpointEvent += OnNewCheckpoint;
Drasario.Racing.Racer.RacerProgression.NewLapEvent += OnNewCheckpoint;
_raceMode = BaseSceneSingleton<Core.Game.GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as Drasario.Racing.Game.RaceMode;
_raceMode.RestartRace += OnRaceRestarted;
OnRaceRestarted();
}
private void OnDestroy()
{
if (_breadcrumbs != null) {
_breadcrumbs.Clear();
_breadcrumbs = null;
}
Drasario.Racing.Racer.RacerProgression.CheckpointEvent -= OnNewCheckpoint;
Drasario.Racing.Racer.RacerProgression.NewLapEvent -= OnNewCheckpoint;
if (_raceMode != null) {
_raceMode.RestartRace -= OnRaceRestarted;
_raceMode = null;
}
}
private void OnRaceRestarted()
{
_currentCheckpointIndex = 0;
for (Int32 i = 0; i < _breadcrumbs.Count; i++) {
_breadcrumbs[i].Init(i == 0 ? BreadcrumbState.Current : BreadcrumbState.Incoming);
}
}
private void OnNewCheckpoint(Drasario.Racing.Racer.RacerLapData data)
{
OnCheckpointCrossed(data.markerIndex);
}
private void InitBreadcrumbs(Int32 breadcrumbsNumber)
{
_breadcrumbs = new List<CheckpointBreadcrumb>(breadcrumbsNumber);
// The group stays on while children are added so it can place them. Update turns it off on the
// next frame, so later size changes made by breadcrumb states no longer rearrange the row.
_breadcrumbsLayoutGroup.enabled = true;
for (Int32 i = 0; i < breadcrumbsNumber; i++) {
CheckpointBreadcrumb breadcrumb = Instantiate(_breadCrumbPrefab, _breadcrumbsLayoutGroup.transform);
breadcrumb.Init(i == 0 ? BreadcrumbState.Current : BreadcrumbState.Incoming);
_breadcrumbs.Add(breadcrumb);
}
_disableLayoutGroupNextUpdate = true;
}
private void SetSpriteFromCheckpointData(Int32 index)
{
_breadcrumbs[index].SwitchState(BreadcrumbState.Validated);
}
private void Update()
{
if (_disableLayoutGroupNextUpdate) {
_breadcrumbsLayoutGroup.enabled = false;
_disableLayoutGroupNextUpdate = false;
}
}
/// <summary>
/// Example with 4 breadcrumbs and current index 1: crossing index 2 validates breadcrumb 1 and
/// makes breadcrumb 2 current. An index equal to the count leaves no breadcrumb current.
/// </summary>
private void OnCheckpointCrossed(Int32 checkpointIndex)
{
SetSpriteFromCheckpointData(_currentCheckpointIndex);
_currentCheckpointIndex = checkpointIndex;
if (_currentCheckpointIndex < _breadcrumbs.Count) {
_breadcrumbs[_currentCheckpointIndex].SwitchState(BreadcrumbState.Current);
}
}
}
}
