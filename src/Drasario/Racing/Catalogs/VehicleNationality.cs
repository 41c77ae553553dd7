/*
 * Serialized nationality record: a registered unique id, a localized display name, an editor name
 * and an addressable reference to an icon, each exposed through a read-only getter.
 */
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Core.Localization;
using Drasario.Serialization;

namespace Drasario.Racing.Catalogs
{	
	public class VehicleNationality: IUnique
	{
		[DtdSerializeField] UniqueId _uniqueId = UniqueId.NeedsRegistration;
		[DtdSerializeField] LocalizedString _name = new LocalizedString();
		[DtdSerializeField] string _editorName = string.Empty;
		[DtdSerializeField] AddressableReference _nationalityIconRef = default;
		
		public UniqueId UniqueId => _uniqueId;
		public LocalizedString Name => _name;
		public string EditorName => _editorName;
		public AddressableReference NationalityIconRef => _nationalityIconRef;
	}
}
