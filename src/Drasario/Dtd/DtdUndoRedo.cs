/*
 * Keeps an undo history for a proxy's DtdInstance as numbered state files under
 * UndoStorage/context/index.txt. It detects undo and redo by comparing the serialized counter
 * _currentUndoId with the non-serialized _previousUndoId. UndoRecord raises the counter and saves
 * a state. When deserialized fields bring the counter back lower or higher, OnAfterDeserialize
 * restores the matching file and tells the proxy. _currentState is the next slot to write and
 * _stateCount is the number of live slots. Before Create or UndoRecord, deserialization counts as
 * a load and restores the saved counters instead.
 */
using System.Collections.Generic;
using UnityEngine;

using Drasario.Common;

namespace Drasario.Dtd
{
    [System.Serializable]
    public class DtdUndoRedo : ISerializationCallbackReceiver
    {
        public static bool Verbose = false;

        /// <summary>
        /// This serialized counter is what OnAfterDeserialize compares against _previousUndoId to
        /// choose between undo, redo and no change.
        /// </summary>
        [SerializeField] int _currentUndoId         = 0;

        /// <summary>
        /// Copies of _currentState and _stateCount that survive serialization; they are read back
        /// only on the load path.
        /// </summary>
        [SerializeField] int _savedCurrentState;
        [SerializeField] int _savedSstateCount;

        UnityDtdSerializer _writer;
        UnityDtdSerializer _reader;

        /// <summary>
        /// The object table shared by the writer and reader for state files.
        /// </summary>
        [SerializeField] List<Object> _unityObjects         = new List<Object>();

        IDtdUndoProxy _proxy;
        /// <summary>
        /// Starts at -1 so it differs from any counter value until OnBeforeSerialize or a load
        /// copies the counter into it.
        /// </summary>
        int _previousUndoId                                 = -1;
        bool _created;
        int _currentState;
        int _stateCount;
        bool _recording;

        public DtdUndoRedo(IDtdUndoProxy proxy)
        {
            _writer = new UnityDtdSerializer(false, false, true, DtdInstance.CURRENT_VERSION);
            _reader = new UnityDtdSerializer(false, false, true, DtdInstance.CURRENT_VERSION);

            _proxy = proxy;
        }

        /// <summary>
        /// After this, deserialization is treated as an undo or redo instead of a load; UndoRecord
        /// sets the same flag.
        /// </summary>
        public void Create()
        {
            _created = true;
        }

        public void ClearObjects()
        {
            _unityObjects.Clear();
        }

        public int Context                  { get { return _proxy.Context; } }
        public DtdInstance DtdInstance     { get { return _proxy.Instance; } }

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
            // _recording is set only inside UndoRecord, which records the state itself; this branch
            // runs only if serialization happens during that call.
            if (_recording)
            {
                UndoRecordState();
            }
            else if (_previousUndoId != _currentUndoId && _proxy != null && _proxy.Instance != null)
            {
                _writer.UnityObjects = _unityObjects;
                _writer.Serialize(DtdInstance.Instance);
            }

            // Syncing after every write means that a later deserialize carrying a different
            // counter is an undo or redo; for example, counter 3 is written, then an undo restores
            // 2, and 3 > 2 takes the undo branch.
            _previousUndoId = _currentUndoId;
            _savedCurrentState = _currentState;
            _savedSstateCount = _stateCount;
        }

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            if(_created)
            {
                if (_previousUndoId > _currentUndoId)
                {
                    if (Verbose) { IDrasarioLogger.Log<DtdRuntimeLoggerTags>("DtdUndoRedo:Undo"); }
                    UndoState();
                    SetDirtyAsync();
                }
                else if (_previousUndoId < _currentUndoId)
                {
                    if (Verbose) { IDrasarioLogger.Log<DtdRuntimeLoggerTags>("DtdUndoRedo:Redo"); }
                    RedoState();
                    SetDirtyAsync();
                }
                else
                {
                    // Equal counters restore nothing.
                    if (Verbose) { IDrasarioLogger.Log<DtdRuntimeLoggerTags>("DtdUndoRedo:Reload script, or unknown state"); }
                }
            }
            else
            {
                if (Verbose) { IDrasarioLogger.Log<DtdRuntimeLoggerTags>("DtdUndoRedo:Load"); }
                // Load path, which restores the positions saved by OnBeforeSerialize and treats
                // the loaded counter as current.
                _currentState = _savedCurrentState;
                _stateCount = _savedSstateCount;
                _previousUndoId = _currentUndoId;
            }
        }
        /// <summary>
        /// Raises the counter, then saves the live object into slot _currentState; _recording marks
        /// the span so a nested OnBeforeSerialize records too.
        /// </summary>
        public void UndoRecord(string commandName)
        {
            _recording = true;
            _created = true;
            _currentUndoId++;
            UndoRecordState();
            _recording = false;
        }
        /// <summary>
        /// Drops redo slots and appends one; for example, with _stateCount 5 and _currentState 3,
        /// slots 4 and 3 are dropped so the count becomes 3, slot 3 is written so the count becomes
        /// 4, and _currentState becomes 4.
        /// </summary>
        public void UndoRecordState()
        {
            // remove all states
            for(int i = _stateCount-1; i >= _currentState; --i)
            {
                RemoveState(i);
            }
            AddState();
            _currentState++;
        }

        /// <summary>
        /// For example, with _stateCount 4 and _currentState 4, the live object is first saved to
        /// slot 4 so the count becomes 5, then _currentState becomes 3 and slot 3 is restored.
        /// </summary>
        public void UndoState()
        {
            if (_currentState > 0)
            {
                if (_currentState == _stateCount)
                {
                    // Save state as a redo state
                    List<Object> oldObjects = _unityObjects;
                    // The redo snapshot is written with a fresh empty object table, and the
                    // original table is put back before restoring.
                    _unityObjects = new List<Object>();
                    AddState();
                    _unityObjects = oldObjects;
                }

                // restore state
                _currentState--;
                RestoreState();
                _proxy.OnUndo();
            }
        }
        /// <summary>
        /// For example, with _stateCount 5 and _currentState 3, _currentState becomes 4 and slot 4
        /// is restored; since 4 equals 5 - 1, that top snapshot is dropped and the count becomes 4.
        /// </summary>
        public void RedoState()
        {
            if (_currentState < _stateCount)
            {
                // restore state
                _currentState++;
                RestoreState();

                if (_currentState == _stateCount - 1)
                {
                    //remove state since it's no longer a valid redo state
                    RemoveState(_stateCount - 1);
                }

                _proxy.OnRedo();
            }
        }

        /// <summary>
        /// For example, context 2 and index 3 give UndoStorage/2/3.txt where the separator is '/'.
        /// </summary>
        string GetStateFilePath(int index)
        {
            // UndoStorage/$(context)/$(index).txt
            return "UndoStorage" + System.IO.Path.DirectorySeparatorChar + Context +
                System.IO.Path.DirectorySeparatorChar + index + ".txt";
        }
        void RestoreState()
        {
            byte[] buffer = FileUtils.ReadBytesFromDisk(GetStateFilePath(_currentState));
            _reader.UnityObjects = _unityObjects;
            object instance = DtdInstance.Instance;
            // The reader may replace the object through the ref, so the result is assigned back.
            _reader.Deserialize(buffer, ref instance);
            DtdInstance.Instance = instance;
        }
        void AddState()
        {
            string filePath = GetStateFilePath(_currentState);
            _writer.UnityObjects = _unityObjects;
            byte[] buffer = _writer.Serialize(DtdInstance.Instance);
            FileUtils.SaveBytesToDisk(filePath, buffer);

            _stateCount++;
        }
        /// <summary>
        /// Only lowers _stateCount; the file stays on disk and is overwritten when that slot is
        /// written again.
        /// </summary>
        void RemoveState(int state)
        {
            _stateCount--;
        }

        void SetDirtyAsync()
        {
        }
    }
}
