using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Inputs;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Logger = Drasario.Common.Logger;

namespace Drasario.Core.UI
{
    /// <summary>
    /// Represents a menu panel containing selectable UI elements, managing focus and selection behavior
    /// within a specific menu context.
    /// </summary>
    /// <remarks>
    /// The `MenuPanel` class is typically used to manage sets of selectable elements such as buttons or
    /// sliders within a menu. It handles saving the last selected element, setting the default selection,
    /// and optionally automating the selection process based on certain conditions.
    /// This class is also suitable for managing focus in hierarchical or contextual menus.
    /// </remarks>
    public class MenuPanel : MonoBehaviour
    {
        /// <summary>
        /// Each field below sets how selection is set up: on enable, remembered, a default, reset
        /// on disable, or searched in children.
        /// </summary>
        [SerializeField] private bool _setupSelectionOnEnable = true;
        [SerializeField] private bool _saveLastSelectable = true;
        [SerializeField] private Selectable _defaultSelectable = null;
        [SerializeField] private bool _resetLastSelectableAtDisable = false;
        [SerializeField] private bool _allowSearchSelectablesInChildrens = true;
        
        /// <summary>
        /// When set, this panel only sets selection while that menu's context is the last one
        /// registered.
        /// </summary>
        [SerializeField] private IMenu _mandatoryActiveMenu = null;
        [SerializeField] private ISelectableHandler _selectableHandler = null;

        /// <summary>
        /// Updated only by selection changes to selectables that were children of this panel at
        /// Start.
        /// </summary>
        private Selectable _lastSelectable = null;
        private InputSystemCustomUIInputModule _inputModule = null; 
        private List<Selectable> _selectablesInPanelList = new List<Selectable>(); 

        //-------------------------------------------------------------------------------------------------
        private void OnSelectableChanged( GameObject lastGameObject, GameObject newGameObject )
        {
            Selectable newSelectable = null;
            if ( newGameObject != null )
                newSelectable = newGameObject.GetComponentNoAlloc<Selectable>();

            // Selecting something outside the panel leaves the remembered selection as it was.
            if ( _selectablesInPanelList.Contains( newSelectable ) )
                _lastSelectable = newSelectable;
        }

        //-------------------------------------------------------------------------------------------------
        public virtual Selectable GetFirstSelectable()
        {
            // A handler takes over fully, and the remembered and default selectables are ignored.
            if( _selectableHandler != null )
                return _selectableHandler.GetFirstSelectable();

            // The order is remembered, then default, then the first selectable child found.
            if ( BaseUIHandler.IsNotNullAndSelectable(in _lastSelectable) )
                return _lastSelectable;

            if ( BaseUIHandler.IsNotNullAndSelectable(in _defaultSelectable) )
                return _defaultSelectable;

            if ( _allowSearchSelectablesInChildrens )
                return TryFindSelectableInChildrens();

            return null;
        }

        //-------------------------------------------------------------------------------------------------
        private Selectable TryFindSelectableInChildrens()
        {
            // Only active children are searched here, unlike the Start list, which includes
            // inactive ones.
            var selectableComponentArray = GetComponentsInChildren<Selectable>();
            if ( selectableComponentArray != null )
            {
                for ( int i = 0, imax = selectableComponentArray.Length; i < imax; ++i )
                {
                    Selectable selectable = selectableComponentArray[i];
                    if ( BaseUIHandler.IsNotNullAndSelectable( in selectable ) )
                    {
                        return selectable;
                    }
                }
            }

            return null;
        }
        
        //-------------------------------------------------------------------------------------------------
        private void SetupSelection()
        {
            //When modal menus are unregistered, they tells the system that the previous menu must resetup selection.
            //but not every time the previous menu is not the intended one. So we check this
            if ( EventSystem.current == null || IsInCorrectMenuContext() == false )
                return;

            GameObject newSelectable = null;
            // This checks only for null, unlike GetFirstSelectable, which also checks that the
            // element is selectable.
            if ( _lastSelectable != null )
                newSelectable = _lastSelectable.gameObject;
            else if ( _defaultSelectable != null )
                newSelectable = _defaultSelectable.gameObject;

            if ( newSelectable != null )
            {
                // Setting the first selected object too makes the event system restore this
                // element when it reselects.
                EventSystem.current.firstSelectedGameObject = newSelectable;
                EventSystem.current.SetSelectedGameObject(newSelectable);
            }
        }

        //-------------------------------------------------------------------------------------------------
        private bool IsInCorrectMenuContext()
        {
            // Si la référence est nulle, cela signifie qu'aucun contexte n'est nécessaire pour être dans le bon contexte.
            // On retourne donc automatiquement "vrai" pour ne pas bloquer l'exécution du menu.
            // A l'inverse si la référence ne null alors on vérifie la cohérence si le menu en cours est le bon

            if (_mandatoryActiveMenu == null)
                return true;

            // When the mandatory menu has no context, or there is no context manager, selection is
            // never set.
            var menuContext = _mandatoryActiveMenu.MenuContext;
            if( menuContext == null )
                return false;
            
            if( MenuContextManager.HasInstance == false )
                return false;
            
            return MenuContextManager.Instance.IsLastContext( menuContext , false ); 
        }

        //-------------------------------------------------------------------------------------------------
        private void Start()
        {
            //Subscribe to input module
            if ( _saveLastSelectable && EventSystem.current != null )
            {
                // The remembered selection relies on the custom input module's SelectableChanged
                // event; with another module it is never updated.
                _inputModule = EventSystem.current.currentInputModule as InputSystemCustomUIInputModule;
                if ( _inputModule == null )
                {
                    Logger.LogError(GetType().Name, "No DrasarioStandaloneInputModule ");
                }
                else
                {
                    _inputModule.SelectableChanged += OnSelectableChanged;
                }
            }

            _selectablesInPanelList.Clear();
            // The list is fixed at Start, so selectables added later are never remembered.
            _selectablesInPanelList.AddRange( gameObject.GetComponentsInChildren<Selectable>(true) );
        }

        //-------------------------------------------------------------------------------------------------
        private void OnEnable()
        {
            // OnEnable runs before Start on the first activation, so the first setup uses only the
            // default selectable.
            if( _setupSelectionOnEnable )
                SetupSelection();
        }

        //-------------------------------------------------------------------------------------------------
        private void OnDestroy()
        {
            if ( _inputModule != null )
            {
                _inputModule.SelectableChanged -= OnSelectableChanged;
                _inputModule = null;
            }

            _lastSelectable = null;

            _selectablesInPanelList?.Clear();
        }

        //-------------------------------------------------------------------------------------------------
        private void OnDisable()
        {
            // When set, the next enable falls back to the default selectable.
            if( _resetLastSelectableAtDisable )
                _lastSelectable = null;
        }
    }
}
