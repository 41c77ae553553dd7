// Stand-in for Unity's Input System package (UnityEngine.InputSystem.InputControlList<T>): not the package; a plain list of controls.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>A list of controls (the package's pooled list; a plain list here).</summary>
    public struct InputControlList<TControl> : IReadOnlyList<TControl>, IDisposable
        where TControl : InputControl
    {
        private List<TControl> m_List;

        public int Count => m_List?.Count ?? 0;

        public TControl this[int index] => m_List[index];

        public void Add(TControl item) => (m_List ??= new List<TControl>()).Add(item);

        public void Dispose() => m_List = null;

        public IEnumerator<TControl> GetEnumerator() => (m_List ?? new List<TControl>()).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
