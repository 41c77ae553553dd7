/*
 * Runs the MyDorvolia menu flow. It loads the menus container prefab through Addressables,
 * instantiates it inactive, and drives a state machine on a timed polling loop until the machine
 * stops running. It then records in the save module that the window was viewed. Dispose tears down
 * the state machine, the loader and the instantiated container, and quitting the application also
 * triggers it, so a disposal in the middle of the flow ends the loop on its next tick.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.AddressablesHelpers;
using Drasario.GCU3.Save;
using UnityEngine;
using Tags = Drasario.GCU3.GCU3Tags.MyDorvolia;

namespace Drasario.GCU3.MyDorvolia
{
    public sealed class MyDorvoliaFlowHandler : System.IDisposable
    {
        /// <summary>
        /// Lower bound on the wait between state machine updates. For example, a deltaTime of 0.016
        /// s gives about 16 ms, which is raised to 50 ms.
        /// </summary>
        private const int MIN_FLOW_TICK_DELAY_MS = 50;
        private MyDorvoliaSettings _myDorvoliaSettings;

        private MyDorvoliaFiniteStateMachine _myDorvoliaFiniteStateMachine;
        private AddressableLoader<GameObject> _myDorvoliaMenuLoader;
        private GameObject _myDorvoliaMenusContainerGameObject;
        /// <summary>
        /// The quit subscription made here is removed only in Dispose, so the handler must be
        /// disposed to release it.
        /// </summary>
        public MyDorvoliaFlowHandler(MyDorvoliaSettings myDorvoliaSettings)
        {
            Application.quitting += OnApplicationQuitting;
            this._myDorvoliaSettings = myDorvoliaSettings;
        }

        public void Dispose()
        {
            _myDorvoliaSettings = null;
            _myDorvoliaFiniteStateMachine?.Dispose();
            _myDorvoliaFiniteStateMachine = null;

            _myDorvoliaMenuLoader?.Dispose();
            _myDorvoliaMenuLoader = null;

            if (_myDorvoliaMenusContainerGameObject != null)
            {
                Object.Destroy(_myDorvoliaMenusContainerGameObject);
                _myDorvoliaMenusContainerGameObject = null;
            }

            Application.quitting -= OnApplicationQuitting;
        }

        /// <summary>
        /// Returns early without saving when the prefab cannot be loaded. The viewed flag is saved
        /// only after the state machine stops running on its own.
        /// </summary>
        public async Task ProcessMyDorvolia(MyDorvoliaStates startState)
        {
            IDrasarioLogger.Log<Tags.Flow>(GetType().Name, $"Start MyDorvolia flow at {startState}.");
            MyDorvoliaMenusContainer myDorvoliaMenusContainer = await LoadAndInstantiateMyDorvoliaMenus();
            if (myDorvoliaMenusContainer == null)
            {
                return;
            }
            _myDorvoliaMenusContainerGameObject = myDorvoliaMenusContainer.gameObject;
            _myDorvoliaFiniteStateMachine = new MyDorvoliaFiniteStateMachine(myDorvoliaMenusContainer, _myDorvoliaSettings.PlaystationLinkPlatformSettings, startState);
            while (_myDorvoliaFiniteStateMachine.IsRunning)
            {
                // The loop waits on Task.Delay rather than on frames, so this value is the
                // duration of the latest frame, not the time since the previous tick.
                float deltaTime = Time.deltaTime;
                _myDorvoliaFiniteStateMachine.Update(deltaTime);
                IDrasarioLogger.LogDebug<Tags.Flow>(GetType().Name, $"My Dorvolia flow is running...\nElapsed time:{deltaTime}");
                int elapsedMS = (int)(deltaTime * Constants.SToMS);
                await Task.Delay(Mathf.Max(MIN_FLOW_TICK_DELAY_MS, elapsedMS));
                // Dispose nulls the state machine, so this check after each delay lets a quit or
                // an outside disposal end the flow without touching the machine again.
                if (_myDorvoliaFiniteStateMachine == null)
                {
                    return;
                }
            }
            _myDorvoliaFiniteStateMachine.Dispose();
            await SaveMyDorvoliaDisplayedState();
            IDrasarioLogger.LogDebug<GCU3Tags.MyDorvolia>(GetType().Name, $"Complete MyDorvolia flow.");
        }


        private async Task SaveMyDorvoliaDisplayedState()
        {
            await GCU3SaveStrategy.Instance.GetModule<MyDorvoliaSaveModule>().MarkMyDorvoliaWindowViewed();
        }

        private async Task<MyDorvoliaMenusContainer> LoadAndInstantiateMyDorvoliaMenus()
        {
            MyDorvoliaMenusContainer myDorvoliaMenusContainerPrefab = await LoadMyDorvoliaMenus();
            // Nothing is instantiated if the asset failed to load.
            if (myDorvoliaMenusContainerPrefab == null)
            {
                return null;
            }
            MyDorvoliaMenusContainer myDorvoliaMenusContainer = Object.Instantiate(myDorvoliaMenusContainerPrefab);
            // The copy is deactivated before it is handed to the state machine.
            myDorvoliaMenusContainer.gameObject.SetActive(false);
            return myDorvoliaMenusContainer;
        }

        private async Task<MyDorvoliaMenusContainer> LoadMyDorvoliaMenus()
        {
            // The loader is kept in a field so that Dispose can dispose it later.
            _myDorvoliaMenuLoader = new AddressableLoader<GameObject>(_myDorvoliaSettings.MyDorvoliaMenusContainer);
            // A false result means the load could not start. Otherwise, completion is awaited
            // through LoadingHandle.Task.
            if (!_myDorvoliaMenuLoader.TryLoadAsset())
            {
                IDrasarioLogger.LogError<GCU3Tags.Booting>(GetType().Name, "Can't load the menu prefab for My Dorvolia");
                return null;
            }

            await _myDorvoliaMenuLoader.LoadingHandle.Task;
            // The loaded asset is null when the load failed.
            return _myDorvoliaMenuLoader.GetLoadedAsset()?.GetComponent<MyDorvoliaMenusContainer>();
        }

        private void OnApplicationQuitting()
        {
            IDrasarioLogger.LogDebug<GCU3Tags.MyDorvolia>(GetType().Name, $"Dispose {this} when application quitting.");
            Dispose();
        }
    }
}
