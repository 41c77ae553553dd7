/*
 * Wraps a deserialized object in a ReplaceableLocalizedString with an empty parameter list; any
 * input that is not a LocalizedString is passed on as null.
 */
using System.Collections.Generic;

namespace Drasario.Core.Formatting.ReplacementString
{
    public class LocalizedStringToReplaceableConverter : Drasario.Common.IDtdFormerlyTypedAsConverter
    {
        public object Convert(object deserializedObject)
        {
            return new ReplaceableLocalizedString(deserializedObject as Drasario.Core.Localization.LocalizedString, new List<ReplacementStringParameters>());
        }
    }
}
