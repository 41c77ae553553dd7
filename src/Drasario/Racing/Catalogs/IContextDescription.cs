/*
 * Holds context data in serialized, catalog-managed descriptions. The abstract base lets code read
 * ContextData without knowing its concrete type. The generic subclass stores the typed data and
 * forwards the post-load and pre-removal lifecycle calls to it.
 */
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    /// <summary>
    /// Its ContextData getter has no setter and no assignment, so it yields null unless a subclass
    /// overrides it.
    /// </summary>
    public abstract class IContextDescription : IDescription
    {
        public virtual ContextData ContextData { get; }

        protected IContextDescription() : base()
        {

        }
    }

    /// <summary>
    /// The new() constraint lets the field initializer build a default payload, so _contextData is
    /// non-null even before deserialization fills it.
    /// </summary>
    public class IContextDescription<T_ContextData> : IContextDescription, IPhysicsDescription
        where T_ContextData : ContextData, new()
    {
        [DtdSerializeField] string _name = "01";
        public string Name => _name;
        [DtdSerializeField] T_ContextData _contextData = new T_ContextData();
        public override ContextData ContextData => _contextData;

        public IContextDescription() : base()
        {
        }

        /// <summary>
        /// The base runs first, then the payload, so the payload can rely on the description's own
        /// post-load work being done.
        /// </summary>
        public override void OnPostDeserialize(ICatalog catalog)
        {
            base.OnPostDeserialize(catalog);
            _contextData.OnPostDeserialize();
        }

        /// <summary>
        /// Teardown runs in the reverse order of post-deserialize: the payload first, then the
        /// base.
        /// </summary>
        public override void OnPreRemove()
        {
            _contextData.OnPreRemove();
            base.OnPreRemove();
        }
    }
}
