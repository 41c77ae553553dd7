/*
 * Serialized data for one character: an editor name with no public getter, a localized name, and
 * two optional modules, one for narrative presentation and one for racing vehicles. The two
 * modules have no initializer, so callers must expect CharacterNarrativeDescription or
 * CharacterRacingDescription to be null.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;
using Drasario.Serialization;

namespace Drasario.GCU3.Catalogs
{
	/// <summary>
	/// Description of characterDescription.
	/// </summary>
	public sealed class CharacterDescription : IDescription
	{
		[DtdSerializeField]
		private string _editionName = string.Empty;
		[DtdSerializeField]
		private LocalizedString _name = new LocalizedString();
		[DtdSerializeField, OptionalModule(true)]
		private CharacterNarrativeDescription _characterNarrativeDescription;
		[DtdSerializeField, OptionalModule(true)]
		private CharacterRacingDescription _characterRacingDescription;
		
		public LocalizedString Name => _name;
		public CharacterRacingDescription CharacterRacingDescription => _characterRacingDescription;
		public CharacterNarrativeDescription CharacterNarrativeDescription => _characterNarrativeDescription;
	}
}
