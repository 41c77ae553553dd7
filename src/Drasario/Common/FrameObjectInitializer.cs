/*
 * Serializable count holder whose Initialize calls FrameObjectPool<Type, Context>.New(true) once
 * per configured object, then calls Reset on the pool's Instance when one exists. The count comes
 * from a constructor, the ObjectCount property or the DtdSerializeField-marked field, and a count
 * of zero or less skips the New calls.
 */
using Drasario.Serialization;
using System;

namespace Drasario.Common
{
    public class FrameObjectInitializer<Type, Context> : IFramePoolInitializer where Type : class, IResetable, new() where Context : class
    {        
        [DtdSerializeField]
        private int m_objectCount;
        public int ObjectCount { get => m_objectCount; set => m_objectCount = value; }

        public FrameObjectInitializer()
        {
            m_objectCount = 0;
        }

        public FrameObjectInitializer(int objectCount)
        {
            m_objectCount = objectCount;
        }

        public void Initialize()
        {
            for (int i = 0; i < m_objectCount; ++i)
                FrameObjectPool<Type, Context>.New(true);

            if(FrameObjectPool<Type, Context>.Instance != null)
                FrameObjectPool<Type, Context>.Instance.Reset();
        }
    }
}
