/*
 * Runs the save module lifecycle behind a singleton. TryInit registers the instance in the static
 * SaveStrategy.Instance and gets the module list from Initialize, which is null by default. It
 * then runs every module's TryInit at once. TryStart awaits Start, which loads modules when
 * AutoLoad is set, then moves to Started. With AutoLoad on, listeners therefore see
 * Booting→Loading, Loading→Loaded, then Loaded→Started. Every state change goes through SetState,
 * which raises StateChanged only on a real change.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Common;

namespace Drasario.Game.Save
{
    public static partial class SaveStrategy
    {
        private static ISaveStrategy _instance;
        public static ISaveStrategy Instance { get => _instance; set => _instance = value; }

        public enum ModuleResult
        {
            Success_Loaded,
            Success_Created,
            Failed,
        }

        public enum State
        {
            Booting,
            Started,
            Loading,
            Loaded,
        }
    }

    public abstract partial class SaveStrategy<t_SpecializedSaveStrategy> : TrueSingleton<t_SpecializedSaveStrategy>, ISaveStrategy
        where t_SpecializedSaveStrategy : SaveStrategy<t_SpecializedSaveStrategy>, new()
    {
        public delegate void StateChangedDelegate(SaveStrategy.State newState, SaveStrategy.State previousState);

        /// <summary>
        /// Removing before adding means a handler subscribed twice is stored once and called once
        /// per change.
        /// </summary>
        new public event StateChangedDelegate StateChanged
        {
            add { _stateChangedEvent -= value; _stateChangedEvent += value; }
            remove { _stateChangedEvent -= value; }
        }

        public SaveStrategy.State CurrentState => _currentState;
        public virtual bool AutoLoad => true;

        public async Task<bool> TryInit()
        {
            SaveStrategy.Instance = this;

            _modules = await Initialize();

            // A null list makes this comparison false, so no module initialisation is attempted.
            if (_modules?.Count > 0)
            {
                Task<bool>[] initTasks = new Task<bool>[_modules.Count];
                for (int i = 0; i < _modules.Count; i++)
                {
                    initTasks[i] = _modules[i].TryInit();
                }
                // The module init results are awaited but not inspected; TryInit returns true
                // regardless of them.
                await Task.WhenAll(initTasks);
            }

            return true;
        }

        public async Task<bool> TryStart()
        {
            await Start();

            SetState(SaveStrategy.State.Started);

            return true;
        }

        public virtual string FormatLocalPath(string rawFilePath) => rawFilePath;

        public TModule GetModule<TModule>() where TModule : ISaveModule
        {
            // Returns the first module in list order that is TModule, or default when none
            // matches.
            foreach (ISaveModule module in _modules)
            {
                if (module is TModule specializedModule)
                {
                    return specializedModule;
                }
            }
            return default;
        }

        public ISaveModule[] GetAllModules()
        {
            if (_modules == null || _modules.Count == 0)
            {
                // Returns null, not an empty array, when there are no modules.
                return null;
            }

            return _modules.ToArray();
        }

        public async Task<bool> LoadModules()
        {
            try
            {
                SetState(SaveStrategy.State.Loading);

                return await OnLoadModules();
            }
            finally
            {
                // The finally block sets Loaded even when loading throws or reports failure.
                SetState(SaveStrategy.State.Loaded);
            }
        }

        protected override void OnNullify()
        {
            if (_modules != null)
            {
                foreach (ISaveModule module in _modules)
                {
                    // Null entries are skipped; each module is deleted before the list is dropped.
                    module?.Delete();
                }

                _modules = null;
            }

            base.OnNullify();
        }

        protected virtual async Task<List<ISaveModule>> Initialize() => default;

        protected virtual async Task Start()
        {
            if (AutoLoad)
            {
                await LoadModules();
            }
        }

        protected virtual async Task<bool> OnLoadModules()
        {
            if (_modules == null || _modules.Count == 0)
            {
                return true;
            }

            // Modules load one at a time in list order, and a failure does not stop the rest. For
            // example, results Loaded, Failed, Created give true, false, false, so the method
            // returns false.
            bool operationSuccessful = true;

            for (int moduleIndex = 0; moduleIndex < _modules.Count; moduleIndex++)
            {
                bool previousState = operationSuccessful;
                SaveStrategy.ModuleResult result = await TryLoadModule(_modules[moduleIndex], true);
                operationSuccessful = previousState && result != SaveStrategy.ModuleResult.Failed;
            }

            return operationSuccessful;
        }

        /// <summary>
        /// Tries to load the module. Only when that fails and fallbackOnNew is true does it try
        /// TryNew, which gives Success_Created. Failed is returned when loading fails without a
        /// fallback or when TryNew also fails.
        /// </summary>
        protected async Task<SaveStrategy.ModuleResult> TryLoadModule(ISaveModule saveModule, bool fallbackOnNew = false)
        {
            if (await saveModule.TryLoad())
            {
                return SaveStrategy.ModuleResult.Success_Loaded;
            }

            IDrasarioLogger.Log<GameTags.Save>($"Module {saveModule} failed to load, which can be OK if this is a new Save. {(fallbackOnNew ? "Fallback to TryNew" : "No fallbacks")}.");

            if (!fallbackOnNew)
            {
                return SaveStrategy.ModuleResult.Failed;
            }

            if (!(await saveModule.TryNew()))
            {
                IDrasarioLogger.LogError<GameTags.Save>($"Error while Newing modules : {saveModule} failed to initialize properly !");
                return SaveStrategy.ModuleResult.Failed;
            }

            return SaveStrategy.ModuleResult.Success_Created;
        }

        protected void SetState(SaveStrategy.State wantedState)
        {
            // Setting the same state again is ignored and raises no event.
            if (_currentState != wantedState)
            {
                SaveStrategy.State previousState = _currentState;
                _currentState = wantedState;
                _stateChangedEvent?.Invoke(_currentState, previousState);
            }
        }
    }
}
