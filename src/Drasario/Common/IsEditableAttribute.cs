using System;

namespace Drasario.Common
{
    /// <summary>
    /// Tells the data editors whether a serialized field may be edited by hand.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class IsEditableAttribute : Attribute
    {
        public bool IsEditable { get; }

        public IsEditableAttribute(bool isEditable)
        {
            IsEditable = isEditable;
        }
    }
}
