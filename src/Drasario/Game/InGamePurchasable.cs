/*
 * Plain purchasable defined by a serialized id, name and currency list; it references nothing, so
 * post-deserialization has nothing to resolve.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Serialization;

namespace Drasario.Game
{
    public class InGamePurchasable : IInGamePurchasable
    {
        [DtdSerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;
        public UniqueId UniqueId
        {
            get { return _uniqueId; }
        }

        [DtdSerializeField]
        private string _name = "";
        public string Name
        {
            get { return this._name; }
        }

        [DtdSerializeField]
        private List<IInGameCurrency> _currencies = new List<IInGameCurrency>();
        /// <summary>
        /// The list itself is returned, so changes made by callers affect this purchasable.
        /// </summary>
        public List<IInGameCurrency> Currencies
        {
            get { return this._currencies; }
        }

        /// <summary>
        /// Gives the name followed by the id in parentheses.
        /// </summary>
        public override string ToString()
        {
            return $"{this._name} ({this._uniqueId})";
        }

        public void OnPostDeserialize(ICatalog catalog)
        {
            // nop
        }
    }
}
