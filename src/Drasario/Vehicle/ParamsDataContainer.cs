/*
 * Generic base for per-level parameter tables. It holds a serialized list of entries, each with a
 * Level, and turns a fractional level into the pair of entries around it plus a blend ratio.
 * Derived containers use that pair and ratio to lerp fields. The previous index is the last entry
 * at or below the level, and the next index is the first entry above it; both searches assume
 * ascending Level. Clone, OnPostDeserialize, CreateNativeCurves and Dispose pass the call to each
 * entry, and the finalizer calls Dispose.
 */
using System;
using System.Collections.Generic;
using Drasario.Serialization;
using Unity.Mathematics;

namespace Drasario.Vehicle
{
    public abstract class ParamsDataContainer<T_ParamsData> where T_ParamsData : 
        IParamsData<T_ParamsData>, IDisposable, new()
    {
        #region declarations
        
        public int ParamsDatasCount
        {
            get
            {
                return _paramsDatas.Count;
            }
        }
        
        [DtdSerializeField]
        protected List<T_ParamsData> _paramsDatas = new List<T_ParamsData>();
        public List<T_ParamsData> ParamsDatas => _paramsDatas;

        private T_ParamsData _paramsDataTemp = new T_ParamsData();
        
        #endregion

        //=============================================

        ~ParamsDataContainer()
        {
            Dispose();
        }
        
        /// <summary>
        /// Releases each entry's native data but leaves the entries in the list.
        /// </summary>
        internal void Dispose()
        {
            foreach (T_ParamsData paramsData in _paramsDatas)
            {
                paramsData.Dispose();
            }
        }
        
        private T_ParamsData GetMaxParams()
        {
            return _paramsDatas[_paramsDatas.Count - 1];
        }

        private T_ParamsData GetMinParams()
        {
            return _paramsDatas[0];
        }

        /// <summary>
        /// Searches from the end. If no entry's Level is at or below level, because level is below
        /// the first entry or the list is empty, it returns 0.
        /// </summary>
        internal int GetPreviousParamsIndex(float level)
        {
            int count = _paramsDatas.Count;
            if (count < 0)
                return -1;
            
            for (int i = count - 1; i >= 0; i--)
            {
                if (_paramsDatas[i].Level <= level)
                {
                    return i;
                }
            }
          
            return 0;
        }

        /// <summary>
        /// Example: with levels 1, 2 and 4, level 3 gives previous index 1, next index 2 and ratio
        /// unlerp(2, 4, 3) = 0.5. Level 4 gives previous index 2 and next index 2, because no entry
        /// lies above it, so the ratio is 0.
        /// </summary>
        public void ComputeIndexAndRatio(float level, out int previousIndex, out int nextIndex, out float ratio)
        {
            previousIndex = GetPreviousParamsIndex(level);
            nextIndex = GetNextParamsIndex(level);
            var part1 = GeParamsData(previousIndex);
            var part2 = GeParamsData(nextIndex);

            // The levels are equal at or beyond either end of the list and when two entries share
            // a level. The check keeps unlerp from dividing by zero.
            if (part1.Level != part2.Level)
                ratio = math.unlerp(GeParamsData(previousIndex).Level, GeParamsData(nextIndex).Level, level);
            else
                ratio = (0f);
        }
        
        /// <summary>
        /// Returns count - 1 when no entry lies above level, so at or past the top both indices
        /// point to the last entry.
        /// </summary>
        internal int GetNextParamsIndex(float level)
        {
            int count = _paramsDatas.Count;
            if (count < 0) 
                return -1;
            
            for (int i = 0; i < count; i++)
            {
                if (_paramsDatas[i].Level > level)
                {
                    return i;
                }
            }
            return (count - 1);
        }

        protected int ClampIndex(int index)
        {
            return math.clamp(index, 0, _paramsDatas.Count - 1);
        }

        /// <summary>
        /// An out-of-range index returns default, which is null for class entry types, instead of
        /// throwing.
        /// </summary>
        public T_ParamsData GeParamsData(int index)
        {
            if (index >= 0 && index < _paramsDatas.Count)
            {
                return _paramsDatas[index];
            }
            return default(T_ParamsData);
        }
        
        internal void Clone(ParamsDataContainer<T_ParamsData> source)
        {
            // Replaces the list instead of clearing it. The old entries are not disposed here, and
            // anyone holding the old list keeps it.
            _paramsDatas = new List<T_ParamsData>();
            foreach (T_ParamsData paramsData in source._paramsDatas)
            {
                // Each entry is a new instance filled by its own Clone, so the two containers
                // share no entries.
                T_ParamsData paramsDataNew = new T_ParamsData();
                paramsDataNew.Clone(paramsData);
                _paramsDatas.Add(paramsDataNew);
            }
        }
        
        internal void OnPostDeserialize()
        {
            foreach (T_ParamsData paramsData in _paramsDatas)
            {
                paramsData.OnPostDeserialize();
            }
        }
        
        internal void CreateNativeCurves()
        {
            foreach (T_ParamsData paramsData in _paramsDatas)
            {
                paramsData.CreateNativeCurves();
            }
        }
    }
}
