/*
 * An event with a threshold of mandatory events done in its chapter;
 * ChapterDescription.GetCurrentOptionalEvents lists it once that count is reached.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Localization;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
	public sealed class OptionalEventDescription : EventDescription
    {
		[DtdSerializeField]
		[Tooltip("Number of mandatory events completed in this current chapter to unlock this optional event.")]
		int _mandatoryEventsCountToUnlock = 0;

		//------------------------------

        public int MandatoryEventsCountToUnlock => _mandatoryEventsCountToUnlock;
    }
}
