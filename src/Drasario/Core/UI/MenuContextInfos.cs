using UnityEngine;
using Drasario;

namespace Drasario.Core.UI
{
    /// <summary>
    /// A group of elements that focus gets transitionned to when pushed and back to when poped
    /// </summary>
    public class MenuContextBackableInfos
    {
        /// <summary>
        /// The context type of the backable
        /// </summary>
        public System.Type ContextType;

        /// <summary>
        /// An object used by systems to control the end of the backing (e.g. : fading an element out before backing to another)
        /// The context wont be poped until all preventers are null
        /// </summary>
        public System.Object Preventer;
    }
    /// <summary>
    /// Pairs a focus push mode with the context that receives focus; the context is fixed at
    /// construction and only the push mode can be changed afterwards.
    /// </summary>
    public class MenuContextFocusInfos
    {
        /// <summary>
        /// The kind of focus pushing to use : Hard focus is a "non-stacked" push that shouldn't be  used, 
        /// Modal push block inputs to ancestor elements and soft non-modal focusing inherit from the top focus
        /// </summary>
        public MenuContextFocusType FocusType {get {return _focusType;}set{_focusType = value;}}
        /// <summary>
        /// Defaults to a non-modal push, so ancestor elements keep receiving input unless Modal is
        /// chosen.
        /// </summary>
        MenuContextFocusType _focusType = MenuContextFocusType.PushNonModal;

        /// <summary>
        /// The focus element to focus
        /// </summary>
        public MenuContext FocusedContext {get {return _focusedContext;}}
        /// <summary>
        /// Set only by the constructor and not null-checked, so a null context is stored as given.
        /// </summary>
        MenuContext _focusedContext;

        public MenuContextFocusInfos(MenuContextFocusType focusType, MenuContext focusedContext)
        {
            _focusType = focusType;
            _focusedContext = focusedContext;
        }
    }
}
