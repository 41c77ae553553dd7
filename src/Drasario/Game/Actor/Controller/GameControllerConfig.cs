/*
 * Mutable set of config flag assets for one controller, with events raised when a flag is added or
 * removed. Flags are queried and changed by type. HasConfigFlag and RemoveConfigFlag match any
 * stored flag of the given type, while AddConfigFlag fetches the flag asset of that type from the
 * GameControllerSettings reached through the game manager. Added flags are therefore always the
 * shared assets from those settings. GameController holds an instance and reapplies it to its
 * modules after each change.
 */
using Drasario.Common;
using System;
using System.Collections.Generic;

namespace Drasario.Game.Actor.Controller
{
    public sealed class GameControllerConfig : IDisposable
    {
        /// <summary>
        /// Holds flag asset instances; adding an instance that is already present leaves the set
        /// unchanged and makes HashSet.Add return false.
        /// </summary>
        HashSet<IGameControllerConfigFlag> _currentConfigFlags;

        public GameControllerConfig()
        {
            _currentConfigFlags = new HashSet<IGameControllerConfigFlag>();
        }

        /// <summary>
        /// Copies the defaults into a new set, so duplicate entries in the default list collapse
        /// into one.
        /// </summary>
        public GameControllerConfig(ActorControllerSettings actorControllerSettings)
        {
            _currentConfigFlags = new HashSet<IGameControllerConfigFlag>(actorControllerSettings.DefaultGameControllerConfigFlags);
        }

        /// <summary>
        /// Drops only the subscribers; the flag set is kept, so queries still work after disposal.
        /// </summary>
        public void Dispose()
        {
            // Reseting events.
            _configFlagAddedEvent = null;
            _configFlagRemovedEvent = null;
        }

        /// <summary>
        /// Uses is, so a stored flag that derives from t_flag also counts; returns false for an
        /// empty set.
        /// </summary>
        public bool HasConfigFlag<t_flag>() where t_flag : IGameControllerConfigFlag
        {
            foreach(IGameControllerConfigFlag currentFlag in _currentConfigFlags)
            {
                if(currentFlag is t_flag) 
                {
                    return true;
                }
            };
            return false;
        }

        /// <summary>
        /// Returns true only when the set actually changed. False means the flag was already in
        /// that state or, when adding, that the settings or the flag asset could not be found.
        /// </summary>
        public bool SetConfigFlag<t_flag>(bool value) where t_flag : IGameControllerConfigFlag
        {
            if (!value)
            {
                return RemoveConfigFlag<t_flag>();
            }
            return AddConfigFlag<t_flag>();
        }

        /// <summary>
        /// Needs IGameManager.Instance and its settings container at call time. ConfigFlagAdded
        /// fires only when the asset was newly added.
        /// </summary>
        bool AddConfigFlag<t_flag>() where t_flag : IGameControllerConfigFlag
        {
            if (!Drasario.Core.Game.IGameManager.Instance.GameSettingsContainer.TryGetSettings(out GameControllerSettings gameControllerSettings))
            {
                IDrasarioLogger.LogError<GameTags.GameController>("GameControllerSettings not found in GameSettingsContainer");
                return false;
            }

            if (gameControllerSettings.TryGetControlFlag<t_flag>(out IGameControllerConfigFlag newConfigFlag))
            {
                if (_currentConfigFlags.Add(newConfigFlag))
                {
                    _configFlagAddedEvent?.Invoke(typeof(t_flag));
                    return true;
                }
                return false;
            }
            else
            {
                IDrasarioLogger.LogError<GameTags.GameController>($" Couldn't add GameControllerConfigFlag of type {typeof(t_flag)}. No such flag present in the GameControllerconfigFlags from the GameControllerSettings.");
                return false;
            }
        }

        /// <summary>
        /// Removes only the first matching flag. Returning right after Remove is required, because
        /// moving on in the foreach over a modified HashSet throws InvalidOperationException.
        /// </summary>
        bool RemoveConfigFlag<t_flag>() where t_flag : IGameControllerConfigFlag
        {
            foreach (IGameControllerConfigFlag currentFlag in _currentConfigFlags)
            {
                if (currentFlag is t_flag)
                {
                    _currentConfigFlags.Remove(currentFlag);

                    // Reports the requested type, which may be a base type of the flag actually
                    // removed.
                    _configFlagRemovedEvent?.Invoke(typeof(t_flag));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// action(type of the config flag) : Called when a config flag was added to the config
        /// </summary>
        public event Action<Type> ConfigFlagAdded
        {
            add
            {
                // We first try to remove it in case it is already present to avoid duplicates.
                _configFlagAddedEvent -= value;
                // Removing a handler that is not subscribed does nothing. For example, subscribing
                // the same handler twice leaves one entry, and a single unsubscribe removes it
                // fully.
                _configFlagAddedEvent += value;
            }
            remove
            {
                _configFlagAddedEvent -= value;
            }
        }
        /// <summary>
        /// Invoked with typeof(t_flag), the type the caller asked for.
        /// </summary>
        Action<Type> _configFlagAddedEvent;

        /// <summary>
        /// action(type of the config flag) : Called when a config flag was removed from the config.
        /// </summary>
        public event Action<Type> ConfigFlagRemoved
        {
            add
            {
                // We first try to remove it in case it is already present to avoid duplicates.
                _configFlagRemovedEvent -= value;
                _configFlagRemovedEvent += value;
            }
            remove
            {
                _configFlagRemovedEvent -= value;
            }
        }
        Action<Type> _configFlagRemovedEvent;
    }
}
