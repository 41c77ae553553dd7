using Drasario.Serialization;
#if UNITY_EDITOR
using Drasario.CoreUI.InspectorAttributes;
#endif

namespace Drasario.GCU3.Localization
{
    [System.Serializable, Drasario.Common.UseVisualElements]
    public class ReplacementStringKeyValue
    {
#if UNITY_EDITOR
        [ReplacementStringDropDownPathAttribute]
#endif
        [DtdSerializeField] string _key = "%%value%%";
        [DtdSerializeField] string _value = "12345";

        public string Key => _key;
        public string Value => _value;
    }
}
