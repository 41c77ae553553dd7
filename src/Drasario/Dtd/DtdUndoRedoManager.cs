/*
 * A singleton ScriptableObject that gives each undo handler, keyed by Unity instance id, a small
 * integer context that DtdUndoRedo uses as its storage folder. Instance ids and contexts are kept
 * in parallel lists at matching indices. Released contexts are reused oldest first before new
 * numbers are issued.
 */
using System.Collections.Generic;
using Drasario.Common;

namespace Drasario.Dtd
{
    public class DtdUndoRedoManager : SingletonScriptableObject<DtdUndoRedoManager>
    {
        int _context;
        List<int> _freeIndexs = new List<int>();
        List<int> _instances = new List<int>();
        List<int> _contexts = new List<int>();

        /// <summary>
        /// Uses a linear search, and the first call for an id allocates a context and remembers it.
        /// </summary>
        public int GetInstanceContext(int instance)
        {
            int context;
            int idx = _instances.IndexOf(instance);
            if(idx < 0)
            {
                context = NewContext();
                _instances.Add(instance);
                _contexts.Add(context);
            }
            else
            {
                context = _contexts[idx];
            }

            return context;
        }

        /// <summary>
        /// An unknown id is ignored; otherwise its context goes back to the free list and both
        /// entries are removed.
        /// </summary>
        public void ReleaseInstance(int instance)
        {
            int idx = _instances.IndexOf(instance);
            if(idx >= 0)
            {
                FreeContext(_contexts[idx]);
                _instances.RemoveAt(idx);
                _contexts.RemoveAt(idx);
            }
        }

        /// <summary>
        /// For example, after 0, 1 and 2 are issued and 1 is freed, the next calls return 1 and
        /// then 3.
        /// </summary>
        public int NewContext()
        {
            int context;
            if (_freeIndexs.Count > 0)
            {
                context = _freeIndexs[0];
                _freeIndexs.RemoveAt(0);
            }
            else
            {
                context = _context;
                _context++;
            }
            return context;
        }

        /// <summary>
        /// Adds without checking for duplicates, so a context freed twice is handed out twice.
        /// </summary>
        public void FreeContext(int context)
        {
            _freeIndexs.Add(context);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (DtdUndoRedo.Verbose)
            {
                IDrasarioLogger.Log<DtdRuntimeLoggerTags>("DtdUndoRedoManager:OnDestroy");
            }
        }

        protected virtual void OnDisable()
        {
            if (DtdUndoRedo.Verbose)
            {
                IDrasarioLogger.Log<DtdRuntimeLoggerTags>("DtdUndoRedoManager:OnDisable");
            }
        }
    }
}
