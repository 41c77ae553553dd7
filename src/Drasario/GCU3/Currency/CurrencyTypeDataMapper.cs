/*
 * Asset that binds six fixed currency roles (main currency, structure, electronics, components,
 * prototype, engineer) to Game.CurrencyType ids, each tagged with UniqueIdLinker and exposed
 * through a read-only property.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Currency
{
	/// <summary>
	/// Mapping script onto currency types to create a link between
	/// currency game types and core currency game type
	/// </summary>
    [UseVisualElements]
    public sealed class CurrencyTypeDataMapper : ScriptableObject
    {
		/// <summary>
		/// Every slot starts as UniqueId.Invalid, so a role left unassigned in the asset reads back
		/// as Invalid; comparing against UniqueId.Invalid tells an unset role from a real currency
		/// type.
		/// </summary>
		[SerializeField] [UniqueIdLinker(typeof(Game.CurrencyType))] private UniqueId _mainCurrencyUid = UniqueId.Invalid;
		public UniqueId MainCurrencyUid => _mainCurrencyUid;
		
		[SerializeField] [UniqueIdLinker(typeof(Game.CurrencyType))] private UniqueId _structureUid = UniqueId.Invalid;
		public UniqueId StructureUid => _structureUid;
		
		[SerializeField] [UniqueIdLinker(typeof(Game.CurrencyType))] private UniqueId _electronicsUid = UniqueId.Invalid;
		public UniqueId ElectronicsUid => _electronicsUid;
		
		[SerializeField] [UniqueIdLinker(typeof(Game.CurrencyType))] private UniqueId _componentsUid = UniqueId.Invalid;
		public UniqueId ComponentsUid => _componentsUid;
		
		[SerializeField] [UniqueIdLinker(typeof(Game.CurrencyType))] private UniqueId _prototypeUid = UniqueId.Invalid;
		public UniqueId PrototypeUid => _prototypeUid;
		
		[SerializeField] [UniqueIdLinker(typeof(Game.CurrencyType))] private UniqueId _engineerUid = UniqueId.Invalid;
		public UniqueId EngineerUid => _engineerUid;
    }
}
