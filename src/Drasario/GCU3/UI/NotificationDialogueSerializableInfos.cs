/*
 * DTD-serialized popup parameters for a notification dialogue: a replaceable localized body text
 * and a character UniqueId linked to CharacterDescription.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Formatting.ReplacementString;
using Drasario.CoreUI.Popup;
using Drasario.GCU3.Catalogs;
using Drasario.Serialization;

namespace Drasario.GCU3.UI
{
	public sealed class NotificationDialogueSerializableInfos : IPopupParameters
	{
#region Dtd Parameters
		[DtdSerializeField] ReplaceableLocalizedString _bodyText = new ReplaceableLocalizedString();
		[DtdSerializeField][UniqueIdLinker(typeof(CharacterDescription))] UniqueId _characterUniqueId = UniqueId.Invalid;
#endregion
		
#region IPopupParameters
		public NotificationDialogueRuntimeInfos ComputeRuntimeParameters()
		{
			// The text is resolved once, at this call, so the runtime infos keep that result even
			// if replacements change later.
			string bodyText = _bodyText.ComputeText();
			return new NotificationDialogueRuntimeInfos(bodyText, _characterUniqueId);
		}
#endregion
	}
}
