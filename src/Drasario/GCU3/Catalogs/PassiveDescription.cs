using Drasario.Core.FileSystem;
using Drasario.Serialization;
using Drasario.GCU3.Game;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Description of the description given to <see cref="IPassive"/> instance.
    /// </summary>
    public class PassiveDescription
        : IDescription
    {
        /// <summary>
        /// The associated pasive.
        /// </summary>
        public IPassive Passive => _passive;

        /// <summary>
        /// Polymorphic field; null if nothing is assigned in data, so Passive can return null.
        /// </summary>
        [DtdSerializeField]
        [Tooltip("Reference to the associated passive instance.")]
        private IPassive _passive;

        /// <summary>
        /// Editor label only, not read at runtime.
        /// </summary>
        [DtdSerializeField]
        [Tooltip("Name used for editor purposes.")]
        private string _editorName = string.Empty;
    }
}
