/*
 * Keeps weak references to every registered LocalizedString so that catalog loads and language
 * changes can be passed on to the strings still alive, without the manager keeping them from being
 * collected. Initialize subscribes the handlers and starts a coroutine that, each frame, checks a
 * bounded slice of the list and drops dead references. Register, both event handlers and the
 * coroutine all work on the same list under one lock. When the language manager reports its
 * destruction, the singleton is nullified, which ends the coroutine loop and removes the
 * subscriptions.
 */
namespace Drasario.Core.Localization
{
    using Drasario.Common;
    using Drasario.Core.FileSystem;
    using System.Collections;
    using System.Collections.Generic;
    using UnityEngine;

    public class LocalizedStringsManager : TrueSingleton<LocalizedStringsManager>
    {
        /// <summary>
        /// Weak references let a LocalizedString be garbage collected even while it is registered
        /// here; dead entries are removed later by ClearCoroutine.
        /// </summary>
        private volatile List<System.WeakReference> _strings = new List<System.WeakReference>();
        private bool _isRunning = true;
        private object _locker = new object();
        private int _profilingStartCount = 0;

        /// <summary>
        /// Upper bound on how many references ClearCoroutine examines per frame, so the cost of a
        /// pass stays flat however many strings are registered.
        /// </summary>
        private const int REF_CLEARED_BY_FRAME = 40;

        public void Initialize()
        {
            ICatalog.AnyCatalogLoadedEvent += OnCatalogLoaded;
            LanguageManager.Instance.LanguageChangedEvent += OnLanguageChanged;
            LanguageManager.Instance.ManagerDestroyedEvent += OnLanguageManagerDestroyed;
            // Each call adds another set of subscriptions and another coroutine, so this is meant
            // to run once per singleton lifetime.
            CoroutineManager.Start(TrueSingleton<LocalizedStringsManager>.Instance.ClearCoroutine());
        }

        public void Register(LocalizedString locStr)
        {
            // The same lock guards the coroutine's removals and the handlers' enumeration, so an
            // Add can't change the list while either is running.
            lock (this._locker)
            {
                this._strings.Add(new System.WeakReference(locStr));
            }
        }

        private static void OnLanguageManagerDestroyed()
        {
            LanguageManager.Instance.ManagerDestroyedEvent -= OnLanguageManagerDestroyed;
            TrueSingleton<LocalizedStringsManager>.Nullify();
        }

        protected override void OnNullify()
        {
            // Clearing the flag lets ClearCoroutine leave its loop when it next resumes, before it
            // reads the list that is nulled below.
            _isRunning = false;
            _strings.Clear();
            _strings = null;

            LanguageManager.Instance.LanguageChangedEvent -= OnLanguageChanged;
            ICatalog.AnyCatalogLoadedEvent -= OnCatalogLoaded;
            LanguageManager.Instance.ManagerDestroyedEvent -= OnLanguageManagerDestroyed;

            base.OnNullify();
        }

        private IEnumerator ClearCoroutine()
        {
            // The index survives across frames, so each frame's scan resumes where the previous
            // one stopped instead of always rechecking the head of the list.
            int index = 0;

            while (_isRunning)
            {
                lock (_locker)
                {
                    // With 100 live references, frame one checks indices 0 to 39, frame two 40 to
                    // 79, and frame three 80 to 99 and then wraps to 0 to 19. A removed slot is
                    // not advanced past, because the next element shifts into it.
                    for (int i = Mathf.Min(REF_CLEARED_BY_FRAME, _strings.Count); i > 0 && _strings.Count > 0; --i)
                    {
                        if (!_strings[index].IsAlive)
                        {
                            _strings.RemoveAt(index);
                        }
                        else
                        {
                            index++;
                        }

                        if (_strings.Count > 0)
                        {
                            // The modulo wraps the scan back to the start of the list; it is
                            // skipped when the list has just become empty, so the division never
                            // sees zero.
                            index %= _strings.Count;
                        }
                    }
                }

                yield return null;
            }
        }

        /// <summary>
        /// Calls to these two methods are compiled away unless the SHOW_STATS symbol is defined.
        /// </summary>
        [System.Diagnostics.Conditional("SHOW_STATS")]
        private void StartSampling()
        {
            _profilingStartCount = _strings.Count;
        }

        [System.Diagnostics.Conditional("SHOW_STATS")]
        private void EndSampling()
        {
            // The difference is how many references were dropped between the two samples; nothing
            // is logged when none were.
            int diff = _profilingStartCount - _strings.Count;

            if (diff > 0)
            {
                Drasario.Common.Logger.Log(this.GetType().Name, " - Cleared " + diff + " string(s), (" + _strings.Count + " remaining).");
            }
        }

        /// <summary>
        /// Forwards the loaded catalog to each registered string whose target is still alive,
        /// skipping entries that were collected but not yet removed.
        /// </summary>
        private void OnCatalogLoaded(ICatalog catalog)
        {
            lock (this._locker)
            {
                foreach (System.WeakReference weakRef in this._strings)
                {
                    if (weakRef.IsAlive)
                    {
                        (weakRef.Target as LocalizedString).OnCatalogLoaded(catalog);
                    }
                }
            }
        }

        private void OnLanguageChanged(string languageCode)
        {
            lock (this._locker)
            {
                foreach (System.WeakReference weakRef in this._strings)
                {
                    if (weakRef.IsAlive)
                    {
                        (weakRef.Target as LocalizedString).OnLanguageChanged(languageCode);
                    }
                }
            }
        }
    }
}
