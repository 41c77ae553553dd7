/*
 * Spawns a character's vehicle through a VehicleSpawner once at start, but only if a chosen story
 * event is already completed. The vehicle comes from the character's racing description and is
 * spawned without placement. The token source exists only while that spawn runs, so OnDestroy can
 * cancel it.
 */
using System.Threading;
using Drasario.Core;
using Drasario.Common;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Vehicle;
using UnityEngine;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;

namespace Drasario.GCU3.Game
{
    [UseVisualElements]
    public sealed class VehicleSpawnerConditionalTrigger : MonoBehaviour
    {
        [SerializeField] private VehicleSpawner _spawner;
        
        [Header("Character's vehicle")]
        [SerializeField] private CharacterWithVehicle _characterVehicle;

        [Tooltip("The vehicle will be spawn when the selected event is COMPLETED.")]
        [SerializeField]
        [UniqueIdLinker(typeof(EventDescription))]
        [Space] private UniqueId _completedEventUniqueId = UniqueId.Invalid;

        private CancellationTokenSource _cancellationTokenSource;

        private void OnDestroy()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
        }

        private async void Start()
        {
            // Ends without spawning if the event's state can't be read or the event isn't
            // completed yet. The check runs only once, at Start.
            if (!GCU3StoryProgressionHelper.TryIsEventCompleted(in _completedEventUniqueId, out bool isCompleted)
                || !isCompleted)
                return;

            UniqueId characterUniqueId = _characterVehicle.CharacterUniqueId;
            // Both the character and its listed vehicle must be found, or nothing spawns.
            if (!CharacterCatalog.TryRetrieveDescription(in characterUniqueId, out CharacterDescription characterDescription)
                || !characterDescription.CharacterRacingDescription.TryGetCharacterVehicle(_characterVehicle.CharacterVehicleUniqueId, out var characterVehicle))
                return;

            _cancellationTokenSource = new CancellationTokenSource();
            GCU3VehicleSaveData vehicleSaveData = characterVehicle.VehicleConfiguration.GenerateVehicleSaveData();
            // With placeVehicle false, the surface search is skipped and the actor keeps the pose
            // its build gives it.
            await _spawner.SpawnVehicle(vehicleSaveData, _cancellationTokenSource.Token, false);
            
            _cancellationTokenSource.Dispose();
            _cancellationTokenSource = null;
        }
    }
}
