/*
 * Holds the data for one instruction page: a title text identifier, a body text, an optional panel
 * reference and a background image that can differ per localization. Only the background is
 * resolved when it is asked for, against the localization catalog's current localization, so the
 * same instance gives a different image once the language changes.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;
using Drasario.Core.UI;
using Drasario.GCU3;
using System.Collections.Generic;


namespace Drasario.GCU3.UI
{
	public class InstructionsRuntimeInfos
	{
#region Property
		public string TitleTextIdentifier => _titleTextIdentifier;
		public string BodyText => _bodyText;
		public AddressableReference AdditionalPanelReference => _additionalPanelReference;
#endregion

#region Fields
		string _titleTextIdentifier = string.Empty;
		string _bodyText = string.Empty;
		AddressableReference _backgroundImageReference = AddressableReference.Default;
		Dictionary<UniqueId, AddressableReference> _backgroundImageReferencesLanguageOverride = new Dictionary<UniqueId, AddressableReference>();
		AddressableReference _additionalPanelReference = AddressableReference.Default;
#endregion

#region Methods
		/// <summary>
		/// Optional arguments only replace the field defaults when they are given, and a null
		/// override dictionary keeps the empty one, so this constructor never leaves the override
		/// field null.
		/// </summary>
		public InstructionsRuntimeInfos(string titleTextIdentifier, string bodyText, AddressableReference? backgroundImageReference = null, Dictionary<UniqueId, AddressableReference> backgroundImageReferencesLanguageOverride = null, AddressableReference? additionalPanelReference = null)
		{
			_bodyText = bodyText;
			_titleTextIdentifier = titleTextIdentifier;

			if(backgroundImageReference.HasValue) _backgroundImageReference = backgroundImageReference.Value;
			if(backgroundImageReferencesLanguageOverride != null) _backgroundImageReferencesLanguageOverride = backgroundImageReferencesLanguageOverride;
			if(additionalPanelReference.HasValue) _additionalPanelReference = additionalPanelReference.Value;
		}

		public AddressableReference GetBackgroundImageReference()
		{
			// With no overrides the catalog is not queried at all and the default background is
			// returned.
			if (_backgroundImageReferencesLanguageOverride != null && _backgroundImageReferencesLanguageOverride.Count > 0)
			{
				var localizationCatalog = DatabaseManager.Instance.GetCatalog<LocalizationCatalog>();
				Drasario.Core.Localization.Localization currentLocalization = localizationCatalog.CurrentLocalization;
				// Check if user's localization is overridden
				if(currentLocalization == null)
				{
					IDrasarioLogger.LogWarning<GCU3Tags.UI>("Could not get current localization in InstructionsRuntimeInfos");
					return _backgroundImageReference;
				}
			
				// Overrides are keyed by the localization's UniqueId, and a language without an
				// entry falls through to the default background below.
				if (_backgroundImageReferencesLanguageOverride.TryGetValue(((IDescription)currentLocalization).UniqueId, out AddressableReference localizedReference))
				{
					return localizedReference;
				}
			}
			
			return _backgroundImageReference;
		}
#endregion
	}
}
