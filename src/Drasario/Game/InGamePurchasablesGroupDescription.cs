/*
 * Named group of purchasables in the purchases catalog. After deserialization it forwards
 * OnPostDeserialize to each purchasable so decorators resolve their wrappees.
 * FindInGamePurchasable searches the group by id.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Serialization;

namespace Drasario.Game
{
    public class InGamePurchasablesGroupDescription : IDescription
    {
        [DtdSerializeField]
        private string _name = "Unnamed";
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Serialized data holding a List&lt;InGamePurchasable&gt; is read through
        /// InGamePurchasablesConverter into this interface-typed list.
        /// </summary>
        [DtdSerializeField]
        [DtdFormerlyTypedAs(typeof(List<InGamePurchasable>), typeof(InGamePurchasablesConverter))]
        private List<IInGamePurchasable> _purchasables = new List<IInGamePurchasable>();
        public List<IInGamePurchasable> Purchasables
        {
            get { return _purchasables; }
        }

        public override void OnPostDeserialize(ICatalog catalog)
        {
            // Every purchasable, including decorators, receives the same catalog.
            for (int i = 0, n = this._purchasables.Count; i < n; i++)
            {
                IInGamePurchasable purchasable = this._purchasables[i];
                purchasable.OnPostDeserialize(catalog);
            }
        }

        /// <summary>
        /// Searches linearly and returns the first purchasable with the given id, or null when none
        /// matches.
        /// </summary>
        public IInGamePurchasable FindInGamePurchasable(UniqueId purchasableUid)
        {
            foreach (IInGamePurchasable purchasable in this._purchasables)
            {
                if (purchasable.UniqueId == purchasableUid)
                    return purchasable;
            }
            return null;
        }

        /// <summary>
        /// Converter for the InGamePurchasables in the list of the InGamePurchasablesGroupDescription
        /// </summary>
        public class InGamePurchasablesConverter : IDtdFormerlyTypedAsConverter
        {
            /// <summary>
            /// Copies the elements into a new List&lt;IInGamePurchasable&gt; and empties the
            /// original list; the returned list keeps every element.
            /// </summary>
            public object Convert(object deserializedObject)
            {
                var descriptions = deserializedObject as List<InGamePurchasable>;
                var newDescriptions = new List<IInGamePurchasable>(descriptions);
                descriptions.Clear();
                return newDescriptions;
            }
        }
    }
}
