/*
 * Draws each racer other than the displayed vehicle as one instance of a quad on the minimap.
 * Initialize looks up the current race mode's racers module, allocates a 200-entry matrix array
 * and builds the mesh. If the race mode or the module is missing, it logs an error and leaves the
 * component uninitialized, and updates then do nothing. Each update fills one matrix per opponent
 * and issues a single instanced draw.
 */
using UnityEngine;
using UnityEngine.Rendering;

using Drasario.Graphics;
using Drasario.Racing.Racer;
using Drasario.Core.Game;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;

namespace Drasario.Racing.MiniMap
{
    public class MiniMapOpponentsRenderer : IMiniMapComponent
    {
        [SerializeField]
        private float _scale = 40f;

        [SerializeField]
        private Material _material = null;

        private static readonly int MaxInstancesPerDraw = 200;

        private IVehicleActor _playerActor = null;

        private Mesh _mesh = null;

        private bool _isInitialized = false;

        private RacersManagementModule _racersModule = null;
        private Matrix4x4[] _matrices = null;
        private MiniMapRenderer.MiniMapMode _mode = MiniMapRenderer.MiniMapMode.ThreeDimension;

        public override void Initialize(MiniMapRenderer miniMap)
        {
            _mode = miniMap.Mode;

            // A null game mode yields null and is caught below; a non-null mode of another type
            // makes this cast throw.
            RaceMode raceMode = (RaceMode)BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode;

            this._playerActor = miniMap.DisplayedActor;
            // These material settings run before the race-mode checks, so they apply even when
            // initialization fails.
            _material.SetInt("_ZWrite", 0);
            _material.enableInstancing = true;
            if (raceMode == null)
            {
                Common.Logger.LogError(this.GetType().Name, "No RaceMode could be found, the MiniMap won't display racers.");
                return;
            }

            if (!raceMode.TryGetFirstModuleOfType(out this._racersModule))
            {
                Common.Logger.LogError(this.GetType().Name, "No RacersManagementModule could be found, the MiniMap won't display racers.");
                return;
            }

            this._matrices = new Matrix4x4[MaxInstancesPerDraw];

            _mesh = GraphicsHelper.BuildQuadMesh(1);
            this._isInitialized = true;
        }

        public override void Release()
        {
            _racersModule = null;
            _playerActor = null;

            if (_mesh != null)
            {
                Object.Destroy(_mesh);
                _mesh = null;
            }

            this._isInitialized = false;
        }

        public override void UpdateComponent(CommandBuffer buffer)
        {
            if (!_isInitialized)
                return;

            int count = this._racersModule.RacersCount;

            if (count > 0)
            {

                int m = 0;

                for (int i = 0; i < count; i++)
                {
                    // At most 200 opponents fit in the array; once it is full, the remaining
                    // racers are skipped with a warning.
                    if (m >= this._matrices.Length)
                    {
                        Common.Logger.LogWarning(this.GetType().Name, "Too much instances.");
                        break;
                    }

                    IRacer racer = this._racersModule.GetRacerAtIndex(i);
                    IVehicleActor actor = racer.VehicleActor;

                    // The displayed actor is skipped without using a matrix slot.
                    if (racer.VehicleActor == this._playerActor)
                        continue;

                    Transform actorTransform = actor.transform;

                    Vector3 position;
                    Quaternion rotation;

                    if (_mode == MiniMapRenderer.MiniMapMode.ThreeDimension)
                    {
                        position = actorTransform.position + Vector3.up;
                        rotation = actorTransform.rotation;
                    }
                    else
                    {
                        position = actorTransform.position + Vector3.up;
                        // In flat mode, a racer at height 50 gets 51 after the up offset, then
                        // 0.51 + 0.1 = 0.61. This keeps it just above the squashed map, with only
                        // its yaw kept.
                        position.y *= 0.01f;
                        position.y += 0.1f;

                        rotation = Quaternion.Euler(0f, actorTransform.rotation.eulerAngles.y, 0f);
                    }

                    // Racers that are not running get zero scale, so they still take a slot but
                    // cover no pixels.
                    float cacheCurrentScale = _scale * (racer.IsRacerRunning ? 1 : 0);
                    this._matrices[m] = Matrix4x4.TRS(position, rotation, Vector3.one * cacheCurrentScale);

                    m++;
                }
                // Only the first m matrices are drawn; m never exceeds the array length, so the
                // Min call is a guard.
                buffer.DrawMeshInstanced(_mesh, 0, _material, 0, _matrices, Mathf.Min(m, this._matrices.Length));
            
            }
        }

    }
}
