/*
 * Abstract base for parameter data that carries a serialized level; the generic subclass lets a
 * derived type copy that level from another instance of its own type.
 */
using System;
using Drasario.Serialization;

namespace Drasario.Vehicle
{
    public abstract class IParamsData : IData, IDisposable
    {
        [DtdSerializeField]
        private float _level;

        public float Level
        {
            get => _level;
            internal set => _level = value;
        }

        protected IParamsData() { }

        public abstract void Dispose();

        public abstract void OnPostDeserialize();

        public abstract void CreateNativeCurves();
    }

    public abstract class IParamsData<t_ParamsData> : IParamsData
        where t_ParamsData : IParamsData<t_ParamsData>
    {
        /// <summary>
        /// Copies only Level. Overrides that copy more fields should call this base method too.
        /// </summary>
        public virtual void Clone(t_ParamsData paramsData)
        {
            Level = paramsData.Level;
        }
    }
}
