/*
 * Supplies the distance that the inherited AR overlay fading works from, measured forward along
 * the racing line from the hero's vehicle to the current checkpoint. Init resolves the race
 * chrono, the hero's dynamics entity and the racing-line cache system. If the cache has no data
 * for that entity yet, a coroutine polls for it each frame. SetCheckpoint, called by the
 * checkpoint element whenever its target changes, looks up that marker's registration on the
 * racing line. Failures in the distance query are logged and reported as Single.MaxValue.
 */
using System;
using System.Collections;
using Unity.Entities;
using UnityEngine;
using Drasario.RacingLine.DOTS;
namespace Drasario.GCU3.UI
{
public sealed class CheckpointOverlayFadingComponent : Drasario.Game.UI.ARSystem.AROverlayFadingComponent
{
/// <summary>
/// Upper bound on polling attempts in WaitForRacingLineData, one attempt per frame.
/// </summary>
private const Int32 MAX_FRAMES_TO_WAIT = 100;
Drasario.Racing.Markers.RaceChrono _raceChrono;
CoroutineEx _retrieveRacingLineCoroutine;
RacingLineDataCacheSystem _racingLineDataCacheSystem;
Drasario.RacingLine.DOTS.RacingLine _racingLine;
RacingLineRegistrationData _markerRegistrationData;
Entity _dynamicsEntity;
public override void Init(Drasario.Game.UI.ARSystem.IARElement element)
{
base.Init(element);
Drasario.Racing.Game.RaceMode raceMode = BaseSceneSingleton<Core.Game.GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as Drasario.Racing.Game.RaceMode;
if (raceMode == null) {
Common.IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, "Not a RaceMode");
return;
}
_raceChrono = raceMode.RaceModeSettings.Chrono;
// The hero's vehicle dynamics entity is the key for every cache lookup below.
_dynamicsEntity = Race.GCU3RaceModeHelpers.TryRetrieveHero().VehicleActor.DynamicsModule.Dynamics.EntityECS;
Unity.Entities.World world = BaseSceneSingleton<DOTS.CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld();
_racingLineDataCacheSystem = world.GetExistingSystemManaged<RacingLineDataCacheSystem>();
RacingLineDataCacheSystem.RacingLineUserData userData = default;
// The data read here only tests readiness; the racing line itself is built from the current
// racing-line container.
if (_racingLineDataCacheSystem.TryGetOldestFrameRacingLineUserData(_dynamicsEntity, out userData)) {
RetrieveRacingLine();
} else {
_retrieveRacingLineCoroutine = CoroutineManager.Start(WaitForRacingLineData());
}
}
protected override void OnDestroy()
{
_raceChrono = null;
_racingLineDataCacheSystem = null;
// Stops a wait that is still running so it does not keep polling after this component is
// destroyed.
if (_retrieveRacingLineCoroutine != null) {
CoroutineManager.Stop(_retrieveRacingLineCoroutine);
_retrieveRacingLineCoroutine = null;
}
base.OnDestroy();
}
public void SetCheckpoint(Drasario.Racing.Markers.IRaceMarker raceMarker)
{
if (_raceChrono == null) {
Common.IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, "No RaceChrono");
return;
}
// The marker's position in the chrono's marker list is used as the checkpoint index on the racing
// line.
int checkpointIndex = _raceChrono.Markers.IndexOf(raceMarker);
RacingLineDataContainer racingLineDataContainer;
if (!Race.GCU3RaceModeHelpers.TryGetCurrentRacingLineDataContainer(out racingLineDataContainer)) {
Debug.LogError("No Racing Line !!!!!! Should never happen !");
return;
}
// The racing line is rebuilt from the current container on every checkpoint change; a failed
// registration lookup is only logged.
_racingLine = new Drasario.RacingLine.DOTS.RacingLine(racingLineDataContainer);
if (!_racingLine.TryGetCheckpointRegistrationData(checkpointIndex, out _markerRegistrationData)) {
Common.IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, "Can't retrieve marker registration data");
}
}
protected override float GetDistance()
{
// The sign of the forward distance is dropped, so fading sees only its magnitude; a MaxValue
// failure result stays MaxValue.
return Mathf.Abs(GetCheckpointDistance());
}
private float GetCheckpointDistance()
{
if (_racingLineDataCacheSystem == null) {
return Single.MaxValue;
}
RacingLineDataCacheSystem.RacingLineUserData racingLineUserData = default;
if (!_racingLineDataCacheSystem.TryGetOldestFrameRacingLineUserData(_dynamicsEntity, out racingLineUserData)) {
Common.IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"Can't retrieve data from racing line cache system");
return Single.MaxValue;
}
// The hero's registration comes from the oldest cached frame and is paired with the checkpoint
// registration stored by SetCheckpoint.
if (!RacingLineDistancesRequests.TryComputeRacingLineForwardDistanceOnMainRoute(racingLineUserData.racingLineRegistrationData, _markerRegistrationData, _racingLine, out float result)) {
Common.IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, "Can't compute the distance between the player and the checkpoint");
return Single.MaxValue;
}
return result;
}
private IEnumerator WaitForRacingLineData()
{
Int32 maxFramesToWait = 0;
while (maxFramesToWait < MAX_FRAMES_TO_WAIT) {
RacingLineDataCacheSystem.RacingLineUserData racingLineUserData = default;
// Yielding first means each check runs a frame later, starting one frame after Init's own check
// failed. After 100 failed frames an error is logged and the racing line stays unbuilt.
yield return null;
if (_racingLineDataCacheSystem.TryGetOldestFrameRacingLineUserData(_dynamicsEntity, out racingLineUserData)) {
RetrieveRacingLine();
// Clearing the handle keeps OnDestroy from stopping a coroutine that has already finished.
_retrieveRacingLineCoroutine = null;
yield break;
}
maxFramesToWait++;
}
Common.IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, "Racing Line Data not found");
}
private void RetrieveRacingLine()
{
RacingLineDataContainer racingLineDataContainer;
if (!Race.GCU3RaceModeHelpers.TryGetCurrentRacingLineDataContainer(out racingLineDataContainer)) {
Common.IDrasarioLogger.LogError<GCU3Tags.UI>("Racing Line Data container not found : sould never happen !");
return;
}
_racingLine = new Drasario.RacingLine.DOTS.RacingLine(racingLineDataContainer);
}
}
}
