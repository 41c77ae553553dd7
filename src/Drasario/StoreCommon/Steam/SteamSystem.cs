using System;
using Drasario.Common;
using Steamworks;
using UnityEngine;

namespace Drasario.StoreCommon.Steam
{
    /// <summary>
    /// Starts and stops the Steam API for the game and runs its callbacks every frame while it is
    /// up. When Steam isn't running the API stays down and nobody is signed in.
    /// </summary>
    public static class SteamSystem
    {
        static GameObject _callbacksRunner;

        public static bool Initialized { get; private set; }

        /// <summary>
        /// Returns whether the Steam API is up; a failed start is logged and can be retried.
        /// </summary>
        public static bool Initialize()
        {
            if (Initialized)
                return true;

            try
            {
                Initialized = SteamAPI.Init();
            }
            catch (DllNotFoundException exception)
            {
                IDrasarioLogger.LogError<StoreTag>(nameof(SteamSystem), "The Steam API library couldn't be loaded: " + exception.Message);
                Initialized = false;
            }

            if (!Initialized)
            {
                IDrasarioLogger.LogWarning<StoreTag>(nameof(SteamSystem), "Steam isn't running: the Steam API is not initialized and no user is signed in.");
                return false;
            }

            _callbacksRunner = new GameObject(nameof(SteamCallbacksRunner));
            UnityEngine.Object.DontDestroyOnLoad(_callbacksRunner);
            _callbacksRunner.AddComponent<SteamCallbacksRunner>();
            return true;
        }

        public static void Shutdown()
        {
            if (!Initialized)
                return;

            if (_callbacksRunner != null)
                UnityEngine.Object.Destroy(_callbacksRunner);
            _callbacksRunner = null;

            SteamAPI.Shutdown();
            Initialized = false;
        }

        /// <summary>
        /// Hands the Steam API's pending callbacks and call results to their listeners each frame.
        /// </summary>
        sealed class SteamCallbacksRunner : MonoBehaviour
        {
            void Update()
            {
                if (Initialized)
                    SteamAPI.RunCallbacks();
            }
        }
    }
}
