/*
 * Gathers save modules that failed and reports them once. Modules are added one by one; HasError
 * and ToString read the list, and OutputErrors logs the report and then shows it in an error
 * popup.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.CoreUI.Popup;
using Drasario.Game.Save;
using UnityEngine;

namespace Drasario.GCU3.Save
{
    public sealed class ModulesErrorHandler
    {
        /// <summary>
        /// The list is null until the first add, and a null count makes the comparison false, so
        /// HasError is false then.
        /// </summary>
        public bool HasError => _failingModules?.Count > 0;

        public void AddFailingModule(ISaveModule module)
        {
            // Creates the list only on the first failure.
            _failingModules ??= new List<ISaveModule>();
            _failingModules.Add(module);
        }
        
        public override string ToString()
        {
            // Returns null when nothing failed, so callers must allow a null result.
            if (!HasError)
                return null;

            var builder = new StringBuilder();
            for (int i = 0; i < _failingModules.Count; i++)
            {
                builder.AppendLine(_failingModules[i].ToString());
            }
            return builder.ToString();
        }
        
        /// <summary>
        /// Does nothing when no module failed; otherwise the header is followed directly by one
        /// line per module.
        /// </summary>
        public async Task OutputErrors(string headerWhenErrors)
        {
            if (HasError)
            {
                var errorsBuilder = new StringBuilder(headerWhenErrors);
                errorsBuilder.AppendLine(ToString());
                IDrasarioLogger.LogError<Drasario.Game.GameTags.Save>($"Error with modules : {errorsBuilder}.");
                // Awaited, so the task ends only after the popup call completes.
                await PopupManager.Instance.ShowSystemPopup(SystemPopupLevel.Error, 0, message: errorsBuilder.ToString());
            }
        }
        
        private                List<ISaveModule> _failingModules = null;
    }
}
