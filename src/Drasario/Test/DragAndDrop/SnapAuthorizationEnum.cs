using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.Test.DragAndDrop
{
    /// <summary>
    /// Inheritable enum of snap permissions; subclasses can add values through the protected
    /// constructor, and the two shared instances below are compared by reference.
    /// </summary>
    public class SnapAuthorizationEnum : Drasario.Core.IInheritableEnum
    {
        // Only to create newables instance
        // this should never be used via reference to this object
        protected SnapAuthorizationEnum( int value, string name ) : base(value, name) { }
        
        public static readonly SnapAuthorizationEnum Authorized = new SnapAuthorizationEnum(1, "Authorized");
        public static readonly SnapAuthorizationEnum Forbidden = new SnapAuthorizationEnum(2, "Forbidden");
    }
}
