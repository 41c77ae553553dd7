/*
 * Drives a debug recorder for vehicle dynamics. One step-record handler is kept per Dynamics
 * object, stored in a RecordHandlerSystem and found through a Dynamics-to-id dictionary, and the
 * system is updated at the end of every fixed simulation step. Buttons and the UIRewind panel move
 * a shared status through Recorder (menu shown, handlers stopped), Record (handlers writing) and
 * Rewind (handlers reading, scrubbed by slider or step buttons). Validating a rewind returns to
 * Record and cuts the history at the shown step, while cancelling it keeps the history whole.
 * Recorded steps can be saved per vehicle into a time-stamped folder under the persistent data
 * path.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Drasario.Common.Record;
using Drasario.DOTS;
using Drasario.Racing.UI;
using Drasario.Vehicle;
using Cinemachine;
using Drasario.Core;
using Drasario.Serialization;
using Drasario.Vehicle.Record;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.Racing.DebugUI
{
    /// <summary>
    /// Permet de gérer le rewind du jeu.
    /// </summary>
    public class DynamicsDebugRewindUI : IDynamicsDebugRewindUI
    {
        #region Constants
        
        /// <summary>
        /// Extension given to each per-vehicle file written by SaveRewind.
        /// </summary>
        public static readonly string REWIND_FILE_EXTENSION = "rwd";
        public static readonly string REWIND_EXPORT_FILE_EXTENSION = "json";
        /// <summary>
        /// Class name handed to FileTextEncoder.SerializeAll along with every saved handler.
        /// </summary>
        public static readonly string REWIND_EXPORT_CLASS = "frameReader";

        #endregion
        
        #region enum

        /// <summary>
        /// Chooses which handler and step type AddRecordHandler builds: Lite records
        /// LiteFrameDynamicsStep, Normal records CarFrameDynamicsStep and Debug records
        /// CarDebugFrameDynamicsStep. It is read only when a handler is created, so a change
        /// affects only dynamics added afterwards.
        /// </summary>
        public enum RECORD_TYPE
        {
            Lite,
            Normal,
            Debug
        }
        
        /// <summary>
        /// Invalid after CancelRecorder, Recorder while the start menu is shown, Record while
        /// handlers write steps, and Rewind while they read them back. AddRecordHandler reads it to
        /// decide whether a new handler starts running.
        /// </summary>
        private enum STATUS
        {
            Invalid,
            Recorder,
            Record,
            Rewind
        }
        #endregion

        #region Field
        /// <summary>
        /// Canvas recorder
        /// </summary>
        [SerializeField] private Canvas _canvasRecorder;
        /// <summary>
        /// Bouton Permettant de charger un rewind.
        /// </summary>
        [SerializeField] private Button _buttonLoadRewind;
        /// <summary>
        /// Bouton Permettant d'enregistrer un rewind.
        /// </summary>
        [SerializeField] private Button _buttonSaveRewind;
        /// <summary>
        /// Bouton Permettant d'exporter un rewind.
        /// </summary>
        [SerializeField] private Button _buttonExportRewind;
        /// <summary>
        /// GameObject jouer se mettant à actif lors du début de l'enregistrement et représentant l'UI générique d'enregistrement
        /// </summary>
        [Header("UIRecorder")]
        [SerializeField] private GameObject _recorder;
        /// <summary>
        /// Bouton permettant d'enregistrer.
        /// </summary>
        [SerializeField] private Button _buttonRecord;
        /// <summary>
        /// Bouton permettant de fermer.
        /// </summary>
        [SerializeField] private Button _buttonExit;
        /// <summary>
        /// GameObject jouer se mettant à actif lors de l'enregistrement et représentant l'UI de record
        /// </summary>
        [Header("UIRecord")]
        [SerializeField] private GameObject _record;
        /// <summary>
        /// Bouton permettant de lancer la lecture du rewind.
        /// </summary>
        [SerializeField] private Button _buttonPlayRecord;
        /// <summary>
        /// Bouton permettant d'annuler la lecture du rewind.
        /// </summary>
        [SerializeField] private Button _buttonCancelRecord;
        /// <summary>
        /// GameObject jouer se mettant à actif lors du lancement d'une lecture représentant l'UI de sélection dans le rewind par slider
        /// </summary>
        [Header("UIRewind")]
        [SerializeField] private UIRewind _uiRewind;
        /// <summary>
        /// Paramètre pour le type de l'enregistrement
        /// </summary>
        [Header("Params")] 
        [SerializeField] RECORD_TYPE _recordType = RECORD_TYPE.Normal;
        /// <summary>
        /// Le nombre maximal de frames enregistrées.
        /// </summary>
        [SerializeField] int _nbFramesToRecord = 5000;
        
        // Dictionnaire des id handler assigné selon le dynamics.
        private Dictionary<Dynamics, int> _dictionnaryHandlerIdDynamics = new Dictionary<Dynamics, int>();
        // le Handle record system.
        private RecordHandlerSystem<IStepRecordHandler> _recordHandlerSystem = new RecordHandlerSystem<IStepRecordHandler> ();
        
        /// <summary>
        /// Fetched from the main DOTS world in OnEnable. Its UpdateHandler drives UpdateSystem, and
        /// it is detached and nulled in OnDisable.
        /// </summary>
        private EndFixedStepSimulationCallbackSystem _endFixedStepSimulationCallbackSystem;
        private STATUS _status = STATUS.Invalid;
        #endregion

        /// <summary>
        /// Handlers are created for the dynamics already present before subscribing to the
        /// add/remove event, so vehicles that appear later get theirs through
        /// AddRemoveDynamicsEventHandler. Hooking UpdateSystem to the end-of-fixed-step callback
        /// makes the record system update once per fixed step. Every button and UIRewind event is
        /// wired behind a null check, so any of them may be left unassigned. The last call puts the
        /// UI in its Recorder state.
        /// </summary>
        protected void OnEnable()
        {
            foreach (Dynamics dynamics in TrueSingleton<DynamicsSingleton>.Instance.DynamicsList)
            {
                AddRecordHandler(dynamics);
            }
            World world = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld();
            TrueSingleton<DynamicsSingleton>.Instance.AddRemoveDynamicsEventHandler += AddRemoveDynamicsEventHandler;
            _endFixedStepSimulationCallbackSystem = world.GetOrCreateSystemManaged<EndFixedStepSimulationCallbackSystem>();
            _endFixedStepSimulationCallbackSystem.UpdateHandler += UpdateSystem;
            
            if (_buttonSaveRewind != null)
            {
                _buttonSaveRewind.onClick.AddListener(SaveRewind);
            }
            
            if (_buttonExportRewind != null)
            {
                _buttonExportRewind.onClick.AddListener(ExportRewind);
            }
            
            if (_uiRewind != null)
            {
                _uiRewind.BackwardActionHandler += OnSliderValueChanged;
                _uiRewind.ForwardActionHandler += OnSliderValueChanged;
                _uiRewind.ForwardStepActionHandler += UpdateRecorderByDeltaStep;
                _uiRewind.BackwardStepActionHandler += UpdateRecorderByDeltaStep;
                _uiRewind.ValidateActionHandler += ValidateRewind;
                _uiRewind.CancelActionHandler += CancelPlayRewind;
                _uiRewind.OnSliderValueChangedHandler += OnSliderValueChanged;
                // UIRewind stays hidden until StartRewind shows it.
                _uiRewind.gameObject.SetActive(false);
            }
            
            if (_buttonPlayRecord != null)
            {
                _buttonPlayRecord.onClick.AddListener(StartRewind);
            }
            
            if (_buttonCancelRecord != null)
            {
                _buttonCancelRecord.onClick.AddListener(CancelRecord);
            }
            
            if (_buttonRecord != null)
            {
                _buttonRecord.onClick.AddListener(StartRecord);
            }
            
            if (_buttonExit != null)
            {
                _buttonExit.onClick.AddListener(CancelRecorder);
            }
            
            if (_buttonLoadRewind != null)
            {
                _buttonLoadRewind.onClick.AddListener(LoadRewind);
            }
            
            if (_canvasRecorder != null)
            {
                _canvasRecorder.gameObject.SetActive(false);
            }

            // Shows the canvas and recorder panel and stops every handler, so nothing is recorded
            // until the record button is pressed.
            StartRecorder();
        }

        /// <summary>
        /// Undoes OnEnable: removes each current vehicle's handler through RemoveRecordHanlder,
        /// unsubscribes from the singleton event and the fixed-step callback, and removes the
        /// button and UIRewind listeners.
        /// </summary>
        protected void OnDisable()
        {
            foreach (Dynamics dynamics in TrueSingleton<DynamicsSingleton>.Instance.DynamicsList)
            {
                RemoveRecordHanlder(dynamics);
            }
            
            TrueSingleton<DynamicsSingleton>.Instance.AddRemoveDynamicsEventHandler -= AddRemoveDynamicsEventHandler;
            if (_endFixedStepSimulationCallbackSystem != null)
            {
                _endFixedStepSimulationCallbackSystem.UpdateHandler -= UpdateSystem;
                _endFixedStepSimulationCallbackSystem = null;
            }
            
            if (_buttonSaveRewind != null)
            {
                _buttonSaveRewind.onClick.RemoveListener(SaveRewind);
            }
            
             if (_buttonExportRewind != null)
            {
                _buttonExportRewind.onClick.RemoveListener(ExportRewind);
            }
             
            if (_uiRewind != null)
            {
                _uiRewind.BackwardActionHandler -= OnSliderValueChanged;
                _uiRewind.ForwardActionHandler -= OnSliderValueChanged;
                _uiRewind.ForwardStepActionHandler -= UpdateRecorderByDeltaStep;
                _uiRewind.BackwardStepActionHandler -= UpdateRecorderByDeltaStep;
                _uiRewind.ValidateActionHandler -= ValidateRewind;
                _uiRewind.CancelActionHandler -= CancelPlayRewind;
                _uiRewind.OnSliderValueChangedHandler -= OnSliderValueChanged;
            }
            
            if (_buttonPlayRecord != null)
            {
                _buttonPlayRecord.onClick.RemoveListener(StartRewind);
            }
            
            if (_buttonCancelRecord != null)
            {
                _buttonCancelRecord.onClick.RemoveListener(CancelRecord);
            }
            
            if (_buttonRecord != null)
            {
                _buttonRecord.onClick.RemoveListener(StartRecord);
            }
            
            if (_buttonExit != null)
            {
                _buttonExit.onClick.RemoveListener(CancelRecorder);
            }
            
            if (_buttonLoadRewind != null)
            {
                _buttonLoadRewind.onClick.RemoveListener(LoadRewind);
            }
        }
        
        /// <summary>
        /// Démarre le rewind.
        /// </summary>
        private void StartRewind()
        {
            // Set before StartRead so that a vehicle added during playback is started by
            // AddRecordHandler like the others.
            _status = STATUS.Rewind;

            if (_canvasRecorder != null)
            {
                _canvasRecorder.gameObject.SetActive(true);   
            }
            
            if (_recorder != null)
            {
                _recorder.gameObject.SetActive(false);    
            }
            
            if (_record != null)
            {
                _record.gameObject.SetActive(false);
            }

            if (_uiRewind)
            {
                _uiRewind.gameObject.SetActive(true);
            }
            
            if (_buttonLoadRewind)
            {
                _buttonLoadRewind.gameObject.SetActive(true);
            }
            
            if (_buttonSaveRewind)
            {
                _buttonSaveRewind.gameObject.SetActive(true);
            }
            
             if (_buttonExportRewind)
            {
                _buttonExportRewind.gameObject.SetActive(true);
            }
            
            // StartRead comes last, so the panels are switched before the handlers begin reading.
            StartRead();
        }

        /// <summary>
        /// Returns to the start menu and stops all handlers. Recorded steps are not cleared here.
        /// </summary>
        private void CancelRecord()
        {
            StartRecorder();
        }

        private void CancelPlayRewind()
        {
            // Runs in a coroutine so that StartRecord happens one frame after the indexes are
            // moved to the last step.
            StartCoroutine(CancelPlayRewindAsync());
            
        }

        /// <summary>
        /// Resumes recording from the step currently shown, because StartRecord trims each
        /// handler's StepsCount to its CurrentStepIndex plus one before writing again.
        /// </summary>
        public override void ValidateRewind()
        {
            StartRecord();
        }
        

        /// <summary>
        /// Méthode appelée lors du défilement du rewind.
        /// </summary>
        /// <param name="deltaStep">Delta d'avancée dans le rewind.</param>
        private float UpdateRecorderByDeltaStep(int deltaStep)
        {
            // Moves every handler by deltaStep and returns the smallest progress ratio among them.
            // The ratio starts at 1, so an empty dictionary returns 1.
            float pourcentage = 1f;
            foreach (KeyValuePair<Dynamics, int> pair in _dictionnaryHandlerIdDynamics)
            {
                IStepRecordHandler handler = _recordHandlerSystem.Get(pair.Value); 
                handler.UpdateCurrentStepIndex(deltaStep);  
                // The float cast avoids integer division. Example: CurrentStepIndex 49 with
                // StepsCount 101 gives 49/100 = 0.49; a second handler at 80/100 leaves the
                // minimum at 0.49.
                pourcentage = Mathf.Min(pourcentage, handler.CurrentStepIndex/((float)handler.StepsCount-1));
            }

            return pourcentage;
            
        }

        /// <summary>
        /// Méthode appelée lors du changement de valeur du slider.
        /// </summary>
        /// <param name="sliderValue">La valeur dans le slider, comprise entre 0 et 1</param>
        private void OnSliderValueChanged(float sliderValue)
        {
            foreach (KeyValuePair<Dynamics, int> pair in _dictionnaryHandlerIdDynamics)
            {
                IStepRecordHandler handler = _recordHandlerSystem.Get(pair.Value);  
                // The slider fraction maps onto indexes 0 to StepsCount-1, and the int cast
                // truncates. With StepsCount 101, a value of 0.5 gives step 50, and 0.333 gives
                // 33.3, so step 33. Each handler uses its own count, so vehicles with different
                // history lengths land on the same fraction rather than the same index.
                int newStepIndex = (int)((handler.StepsCount-1) * sliderValue);
                handler.CurrentStepIndex = newStepIndex;
            }
        }

        /// <summary>
        /// Méthode servant à mettre à jour le système de gestion de records
        /// </summary>
        /// <param name="deltaTime">Delta.</param>
        private void UpdateSystem(float deltaTime)
        {
            // Runs once per fixed simulation step through the callback hooked in OnEnable, passing
            // that step's delta to the record system.
            _recordHandlerSystem.Update(deltaTime);
        }

        /// <summary>
        /// Méthode servant à ajouter un systèmes de records
        /// </summary>
        /// <param name="dynamics"></param>
        private void AddRecordHandler(Dynamics dynamics)
        {
            IStepRecordHandler newHandler = null;

            // Each variant is built with the dynamics, a flag set to true and _nbFramesToRecord,
            // the maximum number of recorded frames for its StepCircularList. Normal and Debug
            // also take ControlMode.Input.
            switch (_recordType)
            {
                case RECORD_TYPE.Lite:
                {
                    newHandler = new LiteFrameDynamicsStepRecordHandler<StepCircularList<LiteFrameDynamicsStep>>(dynamics, true, _nbFramesToRecord);
                    break;
                }
                case RECORD_TYPE.Normal:
                {
                    newHandler = new FrameDynamicsStepRecordHandler<StepCircularList<CarFrameDynamicsStep>>(dynamics, ControlMode.Input , true, _nbFramesToRecord);
                    break;

                }
                case RECORD_TYPE.Debug:
                {
                    newHandler = new DebugFrameDynamicsStepRecordHandler<StepCircularList<CarDebugFrameDynamicsStep>>(dynamics, ControlMode.Input , true, _nbFramesToRecord);
                    break;

                }
            }
            
            // The id returned by the system is the key for every later lookup. Dictionary.Add
            // throws if the same dynamics is added twice.
            int id = _recordHandlerSystem.Add(newHandler);
            _dictionnaryHandlerIdDynamics.Add(dynamics, id);
            // A vehicle that appears during Record or Rewind is started at once, so it joins the
            // handlers already running. In Recorder or Invalid it waits for the next RunAll.
            if (_status == STATUS.Record || _status == STATUS.Rewind)
            {
                _recordHandlerSystem.Run(id);
            } 
        }

        /// <summary>
        /// Méthode servant à supprimer le systèmes de records correspondant à un véhicule
        /// </summary>
        /// <param name="dynamics"></param>
        private void RemoveRecordHanlder(Dynamics dynamics)
        {
            // The id is read before the entry is removed. The dictionary indexer throws
            // KeyNotFoundException for a dynamics that has no handler.
            int id = _dictionnaryHandlerIdDynamics[dynamics];
            _recordHandlerSystem.Remove(id);
            _dictionnaryHandlerIdDynamics.Remove(dynamics);
        }


        /// <summary>
        /// Ferme l'enregistreur.
        /// </summary>
        private void CancelRecorder()
        {
            // Stops every handler and the rewind panel, then deactivates this object.
            _status = STATUS.Invalid;
            _recordHandlerSystem.StopAll();
            if (_uiRewind)
            {
                _uiRewind.Stop();
            }
            gameObject.SetActive(false);
        }
        
        private void StartRecorder()
        {
            // Entry state of the UI: handlers are stopped and only the load button is visible.
            // Save and export stay hidden until a rewind is playing.
            _status = STATUS.Recorder;

            _recordHandlerSystem.StopAll();
            if (_canvasRecorder != null)
            {
                _canvasRecorder.gameObject.SetActive(true);   
            }
            
            if (_recorder != null)
            {
                _recorder.gameObject.SetActive(true);    
            }
            
            if (_buttonLoadRewind != null)
            {
                _buttonLoadRewind.gameObject.SetActive(true);    
            }
            
            if (_buttonSaveRewind != null)
            {
                _buttonSaveRewind.gameObject.SetActive(false);    
            }
            
             if (_buttonExportRewind != null)
            {
                _buttonExportRewind.gameObject.SetActive(false);    
            }
            
            if (_record != null)
            {
                _record.gameObject.SetActive(false);    
            }
            if (_uiRewind != null)
            {
                _uiRewind.Stop();    
                _uiRewind.gameObject.SetActive(false);
            }
        }
        
         /// <summary>
        /// Démarre l'enregistrement.
        /// </summary>
        private void StartRecord()
        {
            // Shows the record panel and hides every load, save, export and rewind control while
            // writing.
            _status = STATUS.Record;
            
            if (_canvasRecorder != null)
            {
                _canvasRecorder.gameObject.SetActive(true);   
            }
            
            if (_recorder != null)
            {
                _recorder.gameObject.SetActive(false);    
            }
            
            if (_record != null)
            {
                _record.gameObject.SetActive(true);    
            }
            
            if (_buttonLoadRewind != null)
            {
                _buttonLoadRewind.gameObject.SetActive(false);    
            }
            
            if (_buttonSaveRewind != null)
            {
                _buttonSaveRewind.gameObject.SetActive(false);    
            }
            
            if (_buttonExportRewind != null)
            {
                _buttonExportRewind.gameObject.SetActive(false);    
            }

            if (_uiRewind)
            {
                _uiRewind.Stop();
                _uiRewind.gameObject.SetActive(false);
            }

            // Switches each handler to writing. If the index sits before the end, StepsCount
            // becomes index plus one: at step 40 with 101 steps, the count drops to 41, so steps
            // after the shown one no longer count and new steps follow step 40. Coming from a
            // cancelled rewind, the index is StepsCount-1, which leaves the count unchanged.
            foreach ( KeyValuePair<Dynamics, int> pair in _dictionnaryHandlerIdDynamics)
            {
                IStepRecordHandler handler = _recordHandlerSystem.Get(pair.Value); 
                handler.Write = true;
                if (handler.CurrentStepIndex < handler.StepsCount)
                {
                    handler.StepsCount = handler.CurrentStepIndex + 1;
                }
            }

            // All handlers start together, and only after each one is configured.
            _recordHandlerSystem.RunAll();
            
        }

        /// <summary>
        /// Switches every handler to reading and places it on its last recorded step, so playback
        /// opens on the most recent frame. UIRewind is run only after the handlers.
        /// </summary>
        private void StartRead()
        {
            foreach (KeyValuePair<Dynamics, int> pair in _dictionnaryHandlerIdDynamics)
            {
                IStepRecordHandler handler = _recordHandlerSystem.Get(pair.Value);
                handler.Write = false;
                // With StepsCount 101, the index becomes 100.
                handler.CurrentStepIndex = handler.StepsCount-1;
            }
            
            _recordHandlerSystem.RunAll();
            
            if (_uiRewind)
            {
                _uiRewind.Run();    
            }
        }

        /// <summary>
        /// Evenement d'ajout/suppression de dynamics.
        /// </summary>
        /// <param name="dynamics"></param>
        /// <param name="add"></param>
        private void AddRemoveDynamicsEventHandler(Dynamics dynamics, bool add)
        {
            // Raised by DynamicsSingleton when a vehicle joins or leaves, which keeps the
            // dictionary in step with the singleton's list.
            if (add)
            {
                AddRecordHandler(dynamics);    
            }
            else
            {
                RemoveRecordHanlder(dynamics);
            }
            
        }

        /// <summary>
        /// Cancel play rewind async.
        /// </summary>
        /// <returns></returns>
        private IEnumerator CancelPlayRewindAsync()
        {
            // Moving each index to its last step first means StartRecord keeps the whole history
            // instead of cutting it at the step being viewed.
            foreach (KeyValuePair<Dynamics, int> pair in _dictionnaryHandlerIdDynamics)
            {
                IStepRecordHandler handler = _recordHandlerSystem.Get(pair.Value);
                handler.CurrentStepIndex = handler.StepsCount-1;
            }

            // Waits one frame before StartRecord switches the handlers back to writing.
            yield return null;
            
            StartRecord();
            
        }
        #region Save/Load
        
        private string ComputeRewindsDirectoryPath()
        {
            // Rewinds live in a Rewinds subfolder of Unity's persistent data path. The trailing
            // slash lets callers append a folder name directly.
            return Application.persistentDataPath + "/Rewinds/";
        }
        
        private void ExportRewind()
        {
        }

        private void SaveRewind()
        {
            string baseDirectoryPath = ComputeRewindsDirectoryPath();
            if (!Directory.Exists(baseDirectoryPath))
            {
                Directory.CreateDirectory(baseDirectoryPath);
            }
            
            System.DateTime now = System.DateTime.Now.ToLocalTime();
            // The folder name is the local date and time: year, two-digit month and day, an
            // underscore, then two-digit hour, minute and second, giving a YYYYMMDD_HHMMSS name.
            // Two saves within the same second use the same folder, since CreateDirectory accepts
            // an existing path.
            string dirPath = baseDirectoryPath + now.Year 
                                               + now.Month.ToString("D2")
                                               + now.Day.ToString("D2") 
                                               + string.Concat("_", now.Hour.ToString("D2"), now.Minute.ToString("D2"), now.Second.ToString("D2"));
            Directory.CreateDirectory(dirPath);
            
            foreach (KeyValuePair<Dynamics, int> pair in _dictionnaryHandlerIdDynamics)
            {
                // One file per vehicle, named Rewind followed by the object's name and its handler
                // id, then the rwd extension. The id keeps file names apart when two objects share
                // a name.
                string path = dirPath + "/" + "Rewind" + pair.Key.name  + pair.Value + "." +  REWIND_FILE_EXTENSION;
                if (!File.Exists(path))
                {
                    // File.Create returns an open FileStream. It is closed at once, leaving an
                    // empty file in place before serialization.
                    File.Create(path).Close();
                }
                
                IStepRecordHandler handler = _recordHandlerSystem.Get(pair.Value);
                // Writes the handler's data under the frameReader class name. The handler is
                // passed by ref, as the serializer's signature takes it.
                FileTextEncoder.SerializeAll(path, ref handler, REWIND_EXPORT_CLASS);
            }
            
            // The log line records the folder path of the save.
            Drasario.Common.Logger.Log(GetType().Name, "Save Rewind into " + dirPath);
        }

        private void LoadRewind()
        {
            
        }
        
        #endregion


    }
}
