using System.Collections.Generic;

namespace Drasario.Common
{
    public class PreventerWithParameters<t_Object, t_Params> : IPreventer<t_Object> where t_Params : IPreventerParameters
    {
        private Dictionary<t_Object, t_Params> _elements = new Dictionary<t_Object, t_Params>();

        /// <summary>
        /// Deletes every parameter object and clears the map, which stays usable afterwards.
        /// </summary>
        public override void Delete()
        {
            IDeletableHelper.DeleteDictionary(_elements);

            base.Delete();
        }

        /// <summary>
        /// If the element is already present, the new options are ignored: they are neither stored
        /// nor deleted.
        /// </summary>
        public void Add(t_Object element, t_Params options)
        {
            if (!_elements.ContainsKey(element))
            {
                _elements.Add(element, options);
                RaiseChangedEvent();
            }
        }

        public void Remove(t_Object element)
        {
            if (_elements.ContainsKey(element))
            {
                t_Params entryParams = GetParameters(element);
                if(entryParams != null)
                {
                    entryParams.Delete();
                }
                _elements.Remove(element);
                RaiseChangedEvent();
            }
        }

        /// <summary>
        /// Keys are collected first because a Dictionary cannot be modified while enumerated.
        /// Entries with null parameters are never matched. As Remove does, the removed parameters
        /// are deleted and ChangedEvent is raised, once, when anything was removed.
        /// </summary>
        public void RemoveAll(System.Predicate<t_Params> match)
        {
            List<t_Object> entriesToRemove = new List<t_Object>();

            foreach (var entry in _elements)
            {
                t_Params entryParams = entry.Value;
                if (entryParams != null)
                {
                    if (match(entryParams))
                    {
                        entriesToRemove.Add(entry.Key);
                    }
                }
            }

            int entriesToRemoveCount = entriesToRemove.Count;
            for (int entryIndex = 0; entryIndex < entriesToRemoveCount; ++entryIndex)
            {
                GetParameters(entriesToRemove[entryIndex]).Delete();
                _elements.Remove(entriesToRemove[entryIndex]);
            }
            if (entriesToRemoveCount > 0)
            {
                RaiseChangedEvent();
            }
        }

        public t_Params GetParameters(t_Object element)
        {
            t_Params parameters;
            parameters = default(t_Params);
            if (_elements.TryGetValue(element, out parameters))
            {
                return parameters;
            }
            else
            {
                return default(t_Params);
            }
        }

        /// <summary>
        /// Returns true if the blackouter has no more elements that might block others.
        /// </summary>
        public override bool IsEmpty()
        {
            return _elements.Count <= 0;
        }

        public override int Count()
        {
            return _elements.Count;
        }

        /// <summary>
        /// Returns true if the element was added to the blackouter.
        /// </summary>
        public override bool Contains(t_Object element)
        {
            return _elements.ContainsKey(element);
        }
    }
}
