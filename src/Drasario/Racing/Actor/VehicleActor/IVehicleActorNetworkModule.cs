/*
 * Abstract network module that is initialized with a NetworkInitializationParameters value and the
 * vehicle's Dynamics, reports whether the vehicle is controlled remotely, and holds a
 * DynamicsClientPlayer. Subclasses raise RaceFinishedMessageReceivedEvent with a
 * ClientPlayerMessage through FireRaceFinishedMessageReceivedEvent, and Delete clears its
 * subscribers.
 */
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.Vehicle;
using System;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{

public abstract class IVehicleActorNetworkModule : IActorModule, IDeletable
{
	public struct NetworkInitializationParameters
	{
		public bool Enabled;
		public byte PlayerId;
		public bool IsLocal;

		public NetworkInitializationParameters(bool enabled, byte playerId, bool isLocal)
		{
			Enabled = enabled;
			PlayerId = playerId;
			IsLocal = isLocal;
		}

		/// <summary>
		/// Disabled, non-local setup whose PlayerId is 255, the largest value a byte holds.
		/// </summary>
		public static NetworkInitializationParameters INVALID = new NetworkInitializationParameters()
		{
			Enabled = false,
			PlayerId = 255,
			IsLocal = false,
		};
	}

	public abstract bool IsControlledRemotely { get; }
	public abstract DynamicsClientPlayer DynamicsClientPlayer { get; internal set; }

	private Action<ClientPlayerMessage> _raceFinishedMessageReceivedEvent;

	/// <summary>
	/// Remove-then-add stops the same handler from being subscribed twice.
	/// </summary>
	public event Action<ClientPlayerMessage> RaceFinishedMessageReceivedEvent { add { _raceFinishedMessageReceivedEvent -= value; _raceFinishedMessageReceivedEvent += value; } remove => _raceFinishedMessageReceivedEvent -= value; }

	public abstract void Deactivate();
	public abstract void Activate();
	public abstract void Initialize(NetworkInitializationParameters networkInitializationParameters, Dynamics dynamics);

	/// <summary>
	/// Virtual so subclasses can release more; overrides should still call this base method to drop
	/// the event subscribers.
	/// </summary>
	public virtual void Delete()
	{
		_raceFinishedMessageReceivedEvent = null;
	}

	public virtual void OnModuleAdded(IActorModule addedModule)
	{
	}

	public virtual void OnModuleRemoved(IActorModule removedModule)
	{
	}

	public virtual void OnModuleAttached()
	{
	}

	public virtual void OnModuleDetached()
	{
	}

	protected void FireRaceFinishedMessageReceivedEvent(ClientPlayerMessage message)
	{
		if(_raceFinishedMessageReceivedEvent != null)
		{
			_raceFinishedMessageReceivedEvent(message);
		}
	}
}

}
