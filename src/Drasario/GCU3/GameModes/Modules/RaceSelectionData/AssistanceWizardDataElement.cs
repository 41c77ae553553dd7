/*
 * Wraps one assistance-wizard entry as a scrollable list item. It exposes the localization keys of
 * the entry's name and tooltip to the UI and always enables the tooltip.
 */
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.GameModes.Modules.RaceSelectionData
{
    public class AssistanceWizardDataElement : IItemDataElement, ILocalizedTitleUIDataProvider, ILocalizedTooltipUIDataProvider
    {
        private AssistanceWizardInfos _assistanceWizardInfos;
        public AssistanceWizardInfos AssistanceWizardInfos { get { return _assistanceWizardInfos; } }
        public string TitleLocalizedKey { get { return _assistanceWizardInfos.NameLocalizedString.Identifier; } }
        public string TooltipLocalizedKey { get { return _assistanceWizardInfos.ToolTipLocalizedString.Identifier; } }
        public bool EnableTooltip => true;

        public AssistanceWizardDataElement(in AssistanceWizardInfos assistanceWizardInfos)
        {
            _assistanceWizardInfos = assistanceWizardInfos;
        }

        /// <summary>
        /// After this the wrapped reference is null, so reading TitleLocalizedKey or
        /// TooltipLocalizedKey throws a NullReferenceException.
        /// </summary>
        public override void Delete()
        {
            _assistanceWizardInfos = null;
        }
    }
}
