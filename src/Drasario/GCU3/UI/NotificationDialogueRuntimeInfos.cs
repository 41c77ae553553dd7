/*
 * Runtime data for one notification dialogue: the body text, already computed, and the speaker's
 * UniqueId, which NotificationDialogueMenu looks up in the character catalog to get the name,
 * color and portrait.
 */
using Drasario.Core;

namespace Drasario.GCU3.UI
{
	public sealed class NotificationDialogueRuntimeInfos
	{
#region Associated DTD
		// <notificationDialogueRuntimeInfos>
		// 	<bodyText></bodyText>
		// 	<characterUniqueId></characterUniqueId>
		// </notificationDialogueRuntimeInfos>
#endregion

#region Properties
		public string BodyText => _bodyText;

		public UniqueId CharacterUniqueId => _characterUniqueId;
#endregion

#region Fields
		string _bodyText = string.Empty;
		UniqueId _characterUniqueId = UniqueId.Invalid;
#endregion
		
#region Methods
		public NotificationDialogueRuntimeInfos(in string bodyText, in UniqueId characterUniqueId)
		{
			_bodyText = bodyText;
			_characterUniqueId = characterUniqueId;
		}
#endregion
	}
}
