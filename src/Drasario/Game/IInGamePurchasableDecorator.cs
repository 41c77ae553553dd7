/*
 * Base for purchasables that wrap another purchasable referenced by id. The id is stored when
 * serialized. After deserialization, OnPostDeserialize looks the wrappee up in the
 * InGamePurchasesCatalog so subclasses can build on it through Wrappee.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Game
{
    [UseVisualElements]
    public abstract class IInGamePurchasableDecorator : IInGamePurchasable
    {
        [DtdSerializeField]
        [UniqueIdLinker(typeof(IInGamePurchasable))]
        private UniqueId _wrappeeId = UniqueId.Invalid;

        [DtdSerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;
            
        private IInGamePurchasable _wrappee = null;

        protected IInGamePurchasable Wrappee
        {
            get { return this._wrappee; }
        }

        /// <inheritdoc />
        public abstract string Name { get; }

        public UniqueId UniqueId
        {
            get { return this._uniqueId; }
        }

        /// <inheritdoc />
        public abstract List<IInGameCurrency> Currencies { get; }

        /// <inheritdoc />
        public virtual void OnPostDeserialize(ICatalog catalog)
        {
            // On a failed lookup _wrappee is left null, since the lookup sets its out value to
            // null first, and only an error is logged.
            if (!(catalog as InGamePurchasesCatalog).RetrieveInGamePurchasable(this._wrappeeId, out this._wrappee))
            {
                IDrasarioLogger.LogError<GameTags>(this.GetType().Name, "Can't find wrapee of id ");
            }
        }

    }
}
