/*
 * Serves vehicle snapshot requests one at a time through a single coroutine. TakeSnapshot answers
 * null at once when there is no manager or save data; otherwise it queues the request and starts
 * TakePendingSnapshots if that is not running. The coroutine readies the manager's snapshot setup,
 * then handles each head request in turn: it fills in a missing filename, build parameters and
 * size, builds a temporary actor if none was given, renders a texture, turns it into a sprite,
 * updates the snapshot database and answers the callback. When the queue is empty it unloads, and
 * requests still queued when the taker is stopped or deleted are answered with null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.CoreUI;
using Drasario.Game.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;
using Drasario.Racing.Vehicle.Save;
using UnityEngine;


namespace Drasario.Racing.Vehicle.VehicleSnapshot.Helpers
{
	public class VehicleSnapshotTaker : IDeletable
	{
		private Queue<VehicleSnapshotRequest> _pendingSnapshots;

		private VehicleActorCreator _creator;

		private VehicleSnapshotManager _manager;

		private CoroutineEx _takePendingSnapshotCoroutine;

		public VehicleSnapshotTaker(VehicleSnapshotManager manager)
		{
			_pendingSnapshots = new Queue<VehicleSnapshotRequest>();
			// The creator exists only when the factory manager singleton is a
			// VehicleActorFactoryManager; without it, requests that need a new actor are answered
			// with null.
			VehicleActorFactoryManager vehicleActorFactoryManager = BaseSceneSingleton<IActorFactoriesManager, SingletonNotAutoCreatable>.Instance as VehicleActorFactoryManager;
			if (vehicleActorFactoryManager != null)
			{
				_creator = new VehicleActorCreator(vehicleActorFactoryManager.GetMainVehicleFactory());
			}
			_manager = manager;
		}

		/// <summary>
		/// Answers pending requests with null before dropping the queue, then releases the creator
		/// and stops the coroutine.
		/// </summary>
		public void Delete()
		{
			if (_pendingSnapshots != null)
			{
				ClearPendingSnapshots();
				_pendingSnapshots = null;
			}
			if (_creator != null)
			{
				_creator.Delete();
				_creator = null;
			}
			if (_takePendingSnapshotCoroutine != null)
			{
				CoroutineManager.Stop(_takePendingSnapshotCoroutine);
				_takePendingSnapshotCoroutine = null;
			}
			_manager = null;
		}

		/// <summary>
		/// Unlike Delete, this keeps the creator and the manager, so later TakeSnapshot calls can
		/// start a fresh run.
		/// </summary>
		public void StopSnapshoTakingCoroutine()
		{
			if (_pendingSnapshots != null)
			{
				ClearPendingSnapshots();
			}
			if (_takePendingSnapshotCoroutine != null)
			{
				CoroutineManager.Stop(_takePendingSnapshotCoroutine);
				_takePendingSnapshotCoroutine = null;
			}
		}

		public void TakeSnapshot(VehicleSnapshotInfo vehicleSnapshotInfo, Action<VehicleSaveData, Sprite> callback)
		{
			if (_manager == null)
			{
				callback?.Invoke(null, null);
				return;
			}
			if (vehicleSnapshotInfo.VehicleSaveData == null)
			{
				IDrasarioLogger.LogError<RacingTags.SnapshotTags.TakingSnapshot>(GetType().Name, "No VehicleSaveData was given");
				callback?.Invoke(null, null);
				return;
			}
			VehicleSnapshotRequest item = new VehicleSnapshotRequest(vehicleSnapshotInfo, callback);
			_pendingSnapshots.Enqueue(item);
			// The coroutine handle doubles as the running flag. A request queued during a run is
			// picked up by the same loop, because the loop reads the queue on each pass.
			if (_takePendingSnapshotCoroutine == null)
			{
				_takePendingSnapshotCoroutine = CoroutineManager.Start(TakePendingSnapshots());
			}
		}

		private IEnumerator TakePendingSnapshots()
		{
			// Each early exit answers the queued requests with null and clears the handle, so the
			// next TakeSnapshot can start a new run.
			if (_manager == null)
			{
				ClearPendingSnapshots();
				_takePendingSnapshotCoroutine = null;
				yield break;
			}
			VehicleSnapshotDatabase snapshotDatabase = _manager.SnapshotDatabase;
			if (snapshotDatabase == null)
			{
				ClearPendingSnapshots();
				_takePendingSnapshotCoroutine = null;
				yield break;
			}
			if (!_manager.IsReadyForSnapshot)
			{
				// Waits for the manager's setup once per run.
				yield return _manager.GetReadyForSnapshot();
			}
			VehicleSnapshotMaker snapshotMaker = _manager.SnapshotMakerInstance;
			if (snapshotMaker == null)
			{
				ClearPendingSnapshots();
				_takePendingSnapshotCoroutine = null;
				yield break;
			}
			snapshotDatabase.UpdateSnapshotsIndex();
			while (_pendingSnapshots != null || _pendingSnapshots.Count > 0)
			{
				// The loop ends here once the queue is drained.
				if (_pendingSnapshots.Count == 0)
				{
					break;
				}
				// Peek is used rather than Dequeue, so the request stays at the head until
				// AnswerRequest removes it and ClearPendingSnapshots can still answer it if the
				// run is stopped during a yield.
				VehicleSnapshotRequest snapshotRequest = _pendingSnapshots.Peek();
				// Checked on every pass; when the manager is not ready, each queued request is
				// answered with null in turn.
				if (!_manager.IsReadyForSnapshot)
				{
					IDrasarioLogger.LogError<RacingTags.SnapshotTags.TakingSnapshot>(GetType().Name, "There was an error while loading the snapshot scene");
					AnswerRequest(snapshotRequest, null);
					continue;
				}
				VehicleSnapshotInfo vehicleSnapshotInfo = snapshotRequest.SnapshotInfo;
				if (string.IsNullOrEmpty(vehicleSnapshotInfo.Filename))
				{
					vehicleSnapshotInfo.Filename = _manager.ComputeFileName(vehicleSnapshotInfo.VehicleSaveData);
				}
				// Marks an actor built here, so that only such an actor is destroyed afterwards
				// and one supplied by the caller is left alone.
				bool isActorCreated = false;
				if (vehicleSnapshotInfo.VehicleActor == null)
				{
					if (vehicleSnapshotInfo.BuildParameters == null)
					{
						vehicleSnapshotInfo.BuildParameters =
							_manager.GenerateBuildParameters(vehicleSnapshotInfo.VehicleSaveData, null,
								"SnapshotActor");
					}
					IAsyncOperation creationOperation = CreateVehicleActorCreationOperation(vehicleSnapshotInfo.BuildParameters);
					if (creationOperation == null)
					{
						IDrasarioLogger.LogError<RacingTags.SnapshotTags.TakingSnapshot>(GetType().Name, "There was an error while creating the creation operation");
						AnswerRequest(snapshotRequest, null);
						continue;
					}
					yield return AsyncOperationManager.Instance.ExecuteOperationCoroutine(creationOperation);
					// GetVehicleActorFromOperation logs a failed or aborted operation but still
					// returns its actor, so this null check is what rejects the request.
					vehicleSnapshotInfo.VehicleActor = GetVehicleActorFromOperation(creationOperation);
					if (vehicleSnapshotInfo.VehicleActor == null)
					{
						IDrasarioLogger.LogError<RacingTags.SnapshotTags.TakingSnapshot>(GetType().Name, "There was an error while loading the VehicleActor");
						AnswerRequest(snapshotRequest, null);
						continue;
					}
					isActorCreated = true;
				}
				// A zero size means the manager's default size is used.
				if (vehicleSnapshotInfo.Size == Vector2.zero)
				{
					vehicleSnapshotInfo.Size = _manager.GetSnapshotSize();
				}
				Texture2D texture2D = snapshotMaker.CreateSnapshotTexture(vehicleSnapshotInfo.Size);
				// The texture is passed by ref, so the maker may replace it.
				bool isSnapshotTaken = snapshotMaker.TakeSnapshot(vehicleSnapshotInfo, ref texture2D);
				if (texture2D == null || !isSnapshotTaken)
				{
					IDrasarioLogger.LogError<RacingTags.SnapshotTags.TakingSnapshot>(GetType().Name, "There was an error while making the snapshot");
					AnswerRequest(snapshotRequest, null);
					continue;
				}
				Sprite sprite = Texture2dHelpers.Texture2dToSprite(texture2D);
				if (isActorCreated)
				{
					DisposeOfActor(vehicleSnapshotInfo.VehicleActor);
					vehicleSnapshotInfo.VehicleActor = null;
				}
				if (vehicleSnapshotInfo.SaveSnapshot)
				{
					// Only saved snapshots enter the index, but the updated event is sent for
					// every successful snapshot.
					snapshotDatabase.AddToSnapshotIndex(vehicleSnapshotInfo.Filename);
				}
				snapshotDatabase.SendUpdatedEvent(vehicleSnapshotInfo.VehicleSaveData, sprite);
				AnswerRequest(snapshotRequest, sprite);
			}
			_manager.UnloadAfterSnapshots();
			_takePendingSnapshotCoroutine = null;
		}

		/// <summary>
		/// Dequeues the head, which is the peeked request, then calls its callback and deletes its
		/// snapshot info.
		/// </summary>
		private void AnswerRequest(VehicleSnapshotRequest request, Sprite result)
		{
			if (_pendingSnapshots != null && _pendingSnapshots.Count > 0)
			{
				_pendingSnapshots.Dequeue();
			}
			request.SendAnswer(result);
			request.Delete();
		}

		/// <summary>
		/// Answers each request with null before emptying the queue.
		/// </summary>
		private void ClearPendingSnapshots()
		{
			foreach (var request in _pendingSnapshots)
			{
				request.SendAnswer(null);
				request.Delete();
			}
			_pendingSnapshots.Clear();
		}

		private IAsyncOperation CreateVehicleActorCreationOperation(VehicleActorBuildParameters buildParameters)
		{
			if (_creator == null)
			{
				IDrasarioLogger.LogError<RacingTags.SnapshotTags.TakingSnapshot>(GetType().Name, "No Creator was found");
				return null;
			}
			VehicleActorBuildRequest request = _creator.PrepareBuildRequest<VehicleActorBuildRequest>(buildParameters, false);
			return _creator.CreateActorAsyncOperation(request.Id);
		}

		private VehicleActor GetVehicleActorFromOperation(IAsyncOperation creationOperation)
		{
			if (!(creationOperation is VehicleActorCreationAsyncOperation vehicleActorCreationAsyncOperation))
			{
				IDrasarioLogger.LogError<RacingTags.SnapshotTags.TakingSnapshot>(GetType().Name, "The async operation is not of the right type");
				return null;
			}
			if (vehicleActorCreationAsyncOperation.IsAborted || vehicleActorCreationAsyncOperation.Error != null)
			{
				IDrasarioLogger.LogError<RacingTags.SnapshotTags.TakingSnapshot>(GetType().Name, "The actor creation async operation has failed");
			}
			return vehicleActorCreationAsyncOperation.VehicleActor;
		}

		private void DisposeOfActor(VehicleActor actor)
		{
			if (actor != null)
			{
				// Unity destroys the object after the current update loop, not immediately.
				UnityEngine.Object.Destroy(actor.gameObject);
			}
		}

		/// <summary>
		/// Pairs a snapshot info with the caller's callback, which receives the save data and the
		/// sprite, or null on failure.
		/// </summary>
		private struct VehicleSnapshotRequest : IDeletable
		{
			public VehicleSnapshotInfo SnapshotInfo;

			private Action<VehicleSaveData, Sprite> _callback;

			public VehicleSnapshotRequest(VehicleSnapshotInfo snapshotInfo, Action<VehicleSaveData, Sprite> callback)
			{
				SnapshotInfo = snapshotInfo;
				_callback = callback;
			}

			public void Delete()
			{
				SnapshotInfo.Delete();
				_callback = null;
			}

			public void SendAnswer(Sprite result)
			{
				_callback?.Invoke(SnapshotInfo.VehicleSaveData, result);
			}
		}
	}
}
