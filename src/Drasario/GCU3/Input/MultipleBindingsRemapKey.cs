/*
 * Picks which of an action's bindings to remap by matching candidate binding ids against the
 * devices paired to the first input user.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.CoreUI;
using Drasario.CoreUI.Inputs.Remapping;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Users;

namespace Drasario.GCU3.Input
{
    public sealed class MultipleBindingsRemapKey : RemapKey
    {
        protected override int GatherBindingId(InputAction action, List<string> bindingIds)
        {
            // A null id list returns -1 without logging, while an id list that yields no match
            // logs an error before returning -1.
            if (bindingIds == null)
                return -1;


            // Precondition: at least one input user must exist, because index zero is read
            // directly.
            var pairedDevices = InputUser.all[0].pairedDevices;

            for (int i = 0; i < bindingIds.Count; ++i)
            {
                // Each entry must be a GUID string, since the Guid constructor throws on any other
                // format.
                var bindingId = new Guid(bindingIds[i]);
                var foundIndex = action.bindings.IndexOf((binding) => binding.id == bindingId);
                if (foundIndex != -1)
                {
                    var path = action.bindings[foundIndex].path;
                    for (int j = 0; j < pairedDevices.Count; j++)
                    {
                        // A binding matches when its path contains a paired device's name as a
                        // substring. Ids are tried in list order, so the earliest id with such a
                        // match wins.
                        if (path.Contains(pairedDevices[j].name))
                        {
                            return foundIndex;
                        }
                    }
                }
            }
            IDrasarioLogger.LogError<CoreUITags.Inputs.Remapping>($"Cannot find binding with '{action}'", this);
            return -1;
        }
    }
}
