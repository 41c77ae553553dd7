using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using System;
using System.Linq;
using UnityEngine.InputSystem;

namespace Drasario.Core.UI
{
    /// <summary>
    /// Singleton of the context UI navigation.
    /// Store the structure of the navigation, and check what context handler has the focus.
    /// </summary>
    public class MenuContextManager : IGenericManager<MenuContextManager>, IDeletable
    {
        #region Public get
        /// <summary>
        /// Get all the context in a list. Can be empty if stack is empty.    
        /// </summary>
        public MenuContext[] ContextList
        {
            get
            {
                // Non-modal contexts are copied first (indices 0 to contextDepth-1), modal ones
                // after them, so the modal chain always follows the main branch. Both chains are
                // walked from leaf to root and filled from the end of their range backwards.
                MenuContextTreeNode contextNode = _contextLeaf;
                MenuContextTreeNode modalNode = _modalLeaf;

                int contextDepth = contextNode.Depth;
                // The modal chain gets one more slot than its leaf depth, while the context chain
                // gets exactly its depth. With a context leaf at depth 2 and a modal leaf at depth
                // 1, the array holds 2 + 2 = 4 entries.
                int modalDepth = _modalLeaf != null ? _modalLeaf.Depth + 1 : 0;

                MenuContext[] res = new MenuContext[contextDepth + modalDepth];
                for (int i = contextDepth + modalDepth - 1; i >= contextDepth; i--)
                {
                    res[i] = modalNode.Context;
                    modalNode = modalNode.Parent;
                }
                for (int i = contextDepth - 1; i >= 0; i--)
                {
                    res[i] = contextNode.Context;
                    contextNode = contextNode.Parent;
                }
                return res;
            }
        }

        /// <summary>
        /// True if there is a modal menu set.
        /// </summary>
        public bool HasModalMenuContextSet
        {
            get
            {
                return _modalLeaf != null;
            }
        }

        /// <summary>
        /// Root tree node.
        /// </summary>
        public MenuContextTreeNode ContextTree
        {
            get
            {
                return _contextTree;
            }
        }

        /// <summary>
        /// The Handler Event Preventer used by the handlers to lock events. 
        /// </summary>
        public Preventer<object> HandlerEventPreventer
        {
            get
            {
                return _handlerEventPreventer;
            }
        }
        #endregion

        public delegate void ContextChangeEvent(MenuContext newMenuContext);
        public delegate void ContextPushedEvent(MenuContext newMenuContext);
        public delegate void ContextTypeRemoveEvent(Type removedClassType);
        public delegate void ContextCancelledEvent(MenuContext contextCancelled);
        public delegate void ContextSubmitEvent(MenuContext contextSubmitted);
        public delegate void NonBackableListChangedEvent();

        /// <summary>
        /// Removing the handler before adding it means the same delegate is never subscribed twice,
        /// however many times a caller adds it. The other events below follow the same pattern.
        /// </summary>
        public event ContextChangeEvent ContextChange { add { _contextChangeEvent -= value; _contextChangeEvent += value; } remove { _contextChangeEvent -= value; } }
        public event ContextPushedEvent ContextPushed { add { _contextPushedEvent -= value; _contextPushedEvent += value; } remove { _contextPushedEvent -= value; } }
        public event ContextTypeRemoveEvent ContextTypeRemove { add { _contextTypeRemoveEvent -= value; _contextTypeRemoveEvent += value; } remove { _contextTypeRemoveEvent -= value; } }
        public event ContextCancelledEvent ContextCancelled { add { _contextCancelledEvent -= value; _contextCancelledEvent += value; } remove { _contextCancelledEvent -= value; } }
        public event ContextSubmitEvent ContextSubmitted { add { _contextSubmittedEvent -= value; _contextSubmittedEvent += value; } remove { _contextSubmittedEvent -= value; } }
        public event NonBackableListChangedEvent NonBackableListChanged { add { _nonBackableListChangedEvent -= value; _nonBackableListChangedEvent += value; } remove { _nonBackableListChangedEvent -= value; } }

        #region Private variables
        /// <summary>
        /// Root tree node.
        /// </summary>
        protected MenuContextTreeNode _contextTree = new MenuContextTreeNode(null);
        /// <summary>
        /// Root modal node.
        /// </summary>
        protected MenuContextTreeNode _modalTree;
        /// <summary>
        /// Last leaf.
        /// </summary>
        protected MenuContextTreeNode _contextLeaf;
        /// <summary>
        /// Last modal.
        /// </summary>
        protected MenuContextTreeNode _modalLeaf;
        /// <summary>
        /// Context type list that does not allow back.
        /// </summary>
        protected List<MenuContextBackableInfos> _nonBackableList = new List<MenuContextBackableInfos>();

        /// <summary>
        /// Preventer that will prevent the handler to process events.
        /// </summary>
        private Preventer<object> _handlerEventPreventer = new Preventer<object>();
        #endregion

        #region Events
        /// <summary>
        /// Change context event.
        /// </summary>
        private ContextChangeEvent _contextChangeEvent;
        /// <summary>
        /// Push context event.
        /// </summary>
        private ContextPushedEvent _contextPushedEvent;
        /// <summary>
        /// Remove context event.
        /// </summary>
        private ContextTypeRemoveEvent _contextTypeRemoveEvent;
        /// <summary>
        /// The event when context is cancelled.
        /// </summary>
        private ContextCancelledEvent _contextCancelledEvent;
        /// <summary>
        /// The event when context is submitted.
        /// </summary>
        private ContextSubmitEvent _contextSubmittedEvent;

        /// <summary>
        /// When the _nonBackableList change.
        /// </summary>
        private NonBackableListChangedEvent _nonBackableListChangedEvent;
        #endregion



        #region Public methods
        /// <summary>
        /// Constructor initialisation of the MenuContextManager.
        /// </summary>
        public MenuContextManager()
        {
            // The context leaf starts on the root node, which has a null context. The "stack is
            // empty" checks elsewhere rely on this, since they test _contextLeaf.IsRoot.
            _contextLeaf = _contextTree;
        }

        public virtual void Delete()
        {
            //Clean the tree and every menuContexts in it
            MenuContextTreeNode node = _modalLeaf;
            while (node != null)
            {
                node.Context.OnRemove();
                MenuContextTreeNode nodeToRemove = node.Parent;
                node.TryRemoveFromTree(false);
                node = nodeToRemove;
            }
            node = _contextTree;
            // Non-modal contexts are cleared by dropping the root's children, without calling
            // OnRemove on each of them as the modal loop does.
            node.RemoveChildren();

            //Delete variables
            _contextTree = null;
            _contextLeaf = null;
            _modalTree = null;
            _modalLeaf = null;

            // After Delete the list is null. CanBack and AddNonBackableContextPreventer both
            // accept a null list; AddNonBackableContextPreventer recreates it.
            if (_nonBackableList != null)
            {
                _nonBackableList.Clear();
                _nonBackableList = null;
            }
            if (_handlerEventPreventer != null)
            {
                ((IPreventer<object>)_handlerEventPreventer).Delete();
                _handlerEventPreventer = null;
            }
            //Delete events
            _contextChangeEvent = null;
            _contextPushedEvent = null;
            _contextTypeRemoveEvent = null;
            _contextCancelledEvent = null;
            _contextSubmittedEvent = null;
            _nonBackableListChangedEvent = null;
        }

        /// <summary>
        /// Reset is like Delete, except that it leaves a usable manager behind: a fresh root with
        /// the leaf on it, and the same non-backable list and preventer instances. Subscribers are
        /// still dropped.
        /// </summary>
        public virtual void Reset()
        {
            //Clean the tree and every menuContexts in it
            MenuContextTreeNode node = _modalLeaf;
            while (node != null)
            {
                node.Context.OnRemove();
                MenuContextTreeNode nodeToRemove = node.Parent;
                node.TryRemoveFromTree(false);
                node = nodeToRemove;
            }
            node = _contextTree;
            node.RemoveChildren();

            //Delete variables
            _contextTree = new MenuContextTreeNode(null);
            _contextLeaf = _contextTree;
            _modalTree = null;
            _modalLeaf = null;

            if (_nonBackableList != null)
            {
                _nonBackableList.Clear();
            }
            if (_handlerEventPreventer != null)
            {
                ((IPreventer<object>)_handlerEventPreventer).Delete();
            }

            //Delete events
            _contextChangeEvent = null;
            _contextPushedEvent = null;
            _contextTypeRemoveEvent = null;
            _contextCancelledEvent = null;
            _contextSubmittedEvent = null;
            _nonBackableListChangedEvent = null;
        }

        public void LateUpdate()
        {
            MenuContext lastContext = GetLastMenuContext();
            if (lastContext == null)
                return;

            lastContext.LateUpdate();
        }

        /// <summary>
        /// Manage the back event on the most recent context.
        /// </summary>
        public void Back()
        {
            MenuContext lastContext = GetLastMenuContext();
            // A context that has a handler and uses back gets first claim on back: its handler's
            // OnCancel runs and nothing is popped here. Popping happens only when no such handler
            // took the event.
            if(lastContext != null && lastContext.Handler != null && lastContext.IsUsingBack)
            {
                lastContext.Handler.OnCancel(null);
                return;
            }

            // This path can pop only when the context has no handler; if IsUsingBack were false,
            // the CanBack check below would refuse anyway.
            if (CanBack())
                PopCurrentContext();
        }

        /// <summary>
        /// Checks whether the last context can be backed or not.
        /// </summary>
        /// <returns></returns>
        public bool CanBack()
        {
            MenuContext lastContext = GetLastContext();
            if (lastContext == null)
            {
                IDrasarioLogger.LogError<CoreTags.UI.MenuContext>("MenuContextManager", " : CanBack() : no last context");
                return false;
            }

            return CanBack(lastContext);
        }

        /// <summary>
        /// Returns whether a context can be removed or not.
        /// </summary>
        /// <param name="context"></param>
        /// <returns>true if the current context can go to previous one with back button</returns>
        public bool CanBack(MenuContext context)
        {
            // Back is refused while any preventer is registered for the exact runtime type of the
            // context. The match is on that type only, so preventers on base types do not apply.
            return (context != null) && context.IsUsingBack &&
                   (_nonBackableList == null || _nonBackableList.Find(b => b.ContextType == context.GetType()) == null);
        }

        /// <summary>
        /// Returns whether a context can be removed or not.
        /// </summary>
        /// <param name="context"></param>
        /// <returns>true if the current context can use submit input</returns>
        public bool CanSubmit(MenuContext context)
        {
            return (context != null) && context.IsUsingSubmit;
        }

        /// <summary>
        /// Go to the context. It will search the context in all the hierarchy. If found, it will go to the correct branch and Pop to the context.
        /// It could destroy UI contexts.
        /// Could destroy next context (for example : Context 2 is the next one after Context 1, going to Context 1 will destroy Context 2).
        /// If Context 2 was added to another branch, Context 2 will go to the same spot of Context 1.
        /// </summary>
        /// <param name="context">The context to go into.</param>
        public bool GoToContext(MenuContext context, bool ignoreModal = true)
        {
            // The search covers every branch, post-order, through both the context tree and the
            // modal tree. A context found anywhere is reached by switching branches and then
            // popping; an unknown context is pushed instead.
            MenuContextTreeNode contextNode = FindContextNodeInAllHierarchy(context);
            if (contextNode != null)
            {
                // With ignoreModal at its default of true, a modal set does not stop the branch
                // switch.
                if (!GoToBranchContainingContext(context, ignoreModal))
                    return false;

                PopToContext(context, ignoreModal);
                return true;
            }

            PushContext(context);

            return true;
        }

        /// <summary>
        /// Go to the context of the selectable of a handler. It will search the context in all the hierarchy. If found, it will go to the correct branch and Pop to the context.
        /// It could destroy UI contexts.
        /// Could destroy next context (for example : Context 2 is the next one after Context 1, going to Context 1 will destroy Context 2).
        /// If Context 2 used to be added to another branch, Context 2 will go to the same spot of Context 1.
        /// </summary>
        /// <param name="selectableObject">The selectable within the context to go to.</param>
        public MenuContext GoToContextOfSelectable(GameObject selectableObject)
        {
            MenuContext context = FindContextOfSelectable(selectableObject);

            if (context != null)
            {
                // The found context is returned even when going to it failed; the failure is only
                // logged.
                if (GoToContext(context))
                {
                    return context;
                }
                else
                {
                    IDrasarioLogger.LogError<CoreTags.UI.MenuContext>($"{GetType().Name}", "Could not go to context : " + context.GetType());
                    return context;
                }
            }

            return null;
        }

        /// <summary>
        /// Go to the branch where the context is in. Will fail if the context is not in the hierarchy.
        /// </summary>
        /// <param name="context">The contexted searched.</param>
        /// <param name="ignoreModal">If true, will ignore modal in the research.</param>
        /// <returns>True if the context was found in a branch, false if it could not find the context in the hierarchy.</returns>
        public bool GoToBranchContainingContext(MenuContext context, bool ignoreModal = true)
        {
            // The starting leaf marks a full cycle. SwitchContextBranch walks the branches in a
            // loop, so getting back to startPoint means every branch has been searched.
            MenuContextTreeNode startPoint = _contextLeaf;
            // With a modal set, SwitchContextBranch refuses to switch unless ignoreModal is true.
            // In that case this returns false after the first miss.
            while (FindContextNodeInCurrentBranch(context) == null)
            {
                if (SwitchContextBranch(ignoreModal) == false)
                    return false;

                //If the new leaf is the same as the previous leaf, we know we have tested all the context types.
                if (_contextLeaf == startPoint)
                {
                    IDrasarioLogger.LogWarning<CoreTags.UI.MenuContext>($"{GetType().Name}", $"Searched all branches, context not found ! {(context != null ? context.GetType().ToString() : "context null")}");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Go to the branch where the context is in. Will fail if the context is not in the hierarchy.
        /// </summary>
        /// <param name="typeOfContext">The type of context searched.</param>
        /// <param name="ignoreModal">If true, will ignore modal in the research.</param>
        /// <returns></returns>
        public bool GoToBranchContainingContext(Type typeOfContext, bool ignoreModal = true)
        {
            MenuContextTreeNode startPoint = _contextLeaf;
            // The overload taking a Type only searches the non-modal branch; see
            // FindContextNodeInCurrentBranch(Type).
            while (FindContextNodeInCurrentBranch(typeOfContext) == null)
            {
                if (SwitchContextBranch(ignoreModal) == false)
                    return false;

                //If the new leaf is the same as the previous leaf, we know we have tested all the context types.
                if (_contextLeaf == startPoint)
                {
                    IDrasarioLogger.LogWarning<CoreTags.UI.MenuContext>($"{GetType().Name}", "Searched all branches, context not found !" + typeOfContext);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Select an object in the context hierarchy.
        /// </summary>
        /// <param name="eventSystem">The eventSystem used for the object selection.</param>
        /// <param name="objectToSelect">The object to select.</param>
        public void SelectObject(EventSystem eventSystem, GameObject objectToSelect)
        {
            // Selecting an object may pop or switch the context stack first, because it goes to
            // the context that owns the object.
            MenuContext context = GoToContextOfSelectable(objectToSelect);

            if (context != null && context.Handler != null)
            {
                context.Handler.SetCurrentSelectable(eventSystem, objectToSelect);
            }
        }

        /// <summary>
        /// Propagates _slide event through all handlers depending on their handling type.
        /// </summary>
        public void OnSlide()
        {
            MenuContext lastContext = GetLastMenuContext();
            if (lastContext == null)
                return;
            
            lastContext.OnSlide();
        }

        /// <summary>
        /// Propagates _pinchOut event through all handlers depending on their handling type.
        /// </summary>
        public void OnPinchOut()
        {
            MenuContext lastContext = GetLastMenuContext();
            if (lastContext == null)
                return;
            
            lastContext.OnPinchOut();
        }

        /// <summary>
        /// Propagates _tap event through all handlers depending on their handling type.
        /// </summary>
        public void OnTap(Vector2 position)
        {
            MenuContext lastContext = GetLastMenuContext();
            if (lastContext == null)
                return;

            lastContext.OnTap(position);
        }

        /// <summary>
        /// Returns if the current context uses touch navigation.
        /// </summary>
        /// <returns></returns>
        public bool CanUseTouchNavigation()
        {
            MenuContext context = GetLastContext();

            return context != null && context.IsUsingTouchNavigation;
        }

        /// <summary>
        /// Returns if the current context uses swipe navigation.
        /// </summary>
        /// <returns></returns>
        public bool CanUseSwipeNavigation()
        {
            MenuContext context = GetLastContext();

            return context != null && context.IsUsingSwipeNavigation;
        }

        /// <summary>
        /// Notifies when a MenuContext has been cancelled.
        /// <b>For internal use only.</b>
        /// </summary>
        public void _NotifyOnCancel(MenuContext context)
        {
            if (_contextCancelledEvent != null)
                _contextCancelledEvent(context);
        }

        /// <summary>
        /// Notifies when a MenuContext has been submitted.
        /// <b>For internal use only.</b>
        /// </summary>
        public void _NotifyOnSubmit(MenuContext context)
        {
            if (_contextSubmittedEvent != null)
                _contextSubmittedEvent(context);
        }

        /// <summary>
        /// Add a preventer to backup of a ContextType. This means that this type can't go back until the preventer is removed.
        /// </summary>
        /// <param name="contextType">The ContextType the preventer will act on.</param>
        /// <param name="preventer">The preventer, must be unique for accurate removal.</param>
        public void AddNonBackableContextPreventer(Type contextType, object preventer)
        {
            if (_nonBackableList == null)
                _nonBackableList = new List<MenuContextBackableInfos>();

            // A duplicate (type, preventer) pair is not added again and raises no event. One
            // removal call therefore always clears a pair.
            if (_nonBackableList.Find(b => b.ContextType == contextType && b.Preventer == preventer) == null)
            {
                MenuContextBackableInfos backableInfos = new MenuContextBackableInfos();
                backableInfos.ContextType = contextType;
                backableInfos.Preventer = preventer;

                _nonBackableList.Add(backableInfos);

                if (_nonBackableListChangedEvent != null)
                    _nonBackableListChangedEvent();
            }
        }

        /// <summary>
        /// Removes a previously added preventer to backup of a ContextType.
        /// </summary>
        /// <param name="contextType">The ContextType the preventer act on.</param>
        /// <param name="preventer">The preventer, must be unique for accurate removal.</param>
        public void RemoveNonBackableContextPreventer(Type contextType, object preventer)
        {
            if (_nonBackableList != null)
            {
                // Removal needs the same preventer reference that was used to add. An unknown pair
                // is ignored silently.
                MenuContextBackableInfos backableInfos = _nonBackableList.Find(b => b.ContextType == contextType && b.Preventer == preventer);
                if (backableInfos != null)
                {
                    _nonBackableList.Remove(backableInfos);

                    if (_nonBackableListChangedEvent != null)
                        _nonBackableListChangedEvent();
                }
            }
        }




        /// <summary>
        /// Push a context on top of the last one.
        /// </summary>
        /// <param name="menuContextToAdd">The menu context to add.</param>
        public void PushContext(MenuContext menuContextToAdd)
        {
            // Contexts are routed by _IsModal: modal ones go to the separate modal tree, all
            // others are added under the current context leaf.
            bool isModal = menuContextToAdd._IsModal;
            MenuContextTreeNode nodeToAdd = new MenuContextTreeNode(menuContextToAdd);

            string name = menuContextToAdd.Handler != null ? menuContextToAdd.Handler.name : "(no menu)";
            IDrasarioLogger.Log<CoreTags.UI.MenuContext>(GetType().ToString(), "Pushing MenuContext of type " + menuContextToAdd.GetType() + " , for handler " + name + " , Modal : " + isModal);

            if (isModal)
            {
                PushModalContext(menuContextToAdd, nodeToAdd);
            }
            else
            {
                PushNonModalContext(menuContextToAdd, nodeToAdd);
            }

            //Event notification
            if (_contextPushedEvent != null)
            {
                _contextPushedEvent(menuContextToAdd);
            }
            if (_contextChangeEvent != null)
            {
                _contextChangeEvent(menuContextToAdd);
            }
        }

        /// <summary>
        /// Push a context on top of the last one if it hasn't been added already.
        /// </summary>
        /// <param name="menuContext">The menu context to add.</param>
        public void PushContextIfNotPushed(MenuContext menuContext)
        {
            // GetContextByType matches by IsAssignableFrom and only looks in the current modal and
            // context branches. A derived type already there, or the same type in another branch,
            // changes what counts as already pushed.
            if (GetContextByType(menuContext.GetType()) != null)
                return;
            PushContext(menuContext);
        }

        /// <summary>
        /// A first-level context becomes a new child of the root, placed after the child matching
        /// targetContextType, and takes the leaf. A modal context given here goes through the
        /// normal PushContext path instead.
        /// </summary>
        public virtual void PushFirstLevelContext(MenuContext firstLevelContext, Type targetContextType = null) {
            bool addModaltype = firstLevelContext._IsModal;
            bool hadModalSet = HasModalMenuContextSet;

            // This node is only used in the non-modal path.
            MenuContextTreeNode newFirstLevelNode = new MenuContextTreeNode(firstLevelContext);
            if (addModaltype)
            {
                PushContext(firstLevelContext);
            }
            else
            {
                //Lose focus
                MenuContext lastContext = GetLastContext();
                if (lastContext != null)
                {
                    lastContext.OnMenuLostFocus(new MenuContextFocusInfos(MenuContextFocusType.PushFirstLevelContext, firstLevelContext));
                }

                //Update tree
                _contextTree.InsertChildAfter(newFirstLevelNode, targetContextType);
                _contextLeaf = newFirstLevelNode;

                firstLevelContext.OnContextPushed();

                //Manage infos
                if (hadModalSet)
                {
                    firstLevelContext.OnMenuLostFocus(new MenuContextFocusInfos(MenuContextFocusType.ModalSet, lastContext));

                    if (lastContext != null)
                        lastContext.OnMenuHasFocus(new MenuContextFocusInfos(MenuContextFocusType.ModalSet, lastContext));
                }

                //Event notification
                if (_contextPushedEvent != null)
                {
                    _contextPushedEvent(firstLevelContext);
                }

                if (_contextChangeEvent != null)
                {
                    _contextChangeEvent(firstLevelContext);
                }
            }
        }

        /// <summary>
        /// Pop the most recent context, need to check if there is a context before calling this method.
        /// </summary>
        public void PopCurrentContext(bool ignoreModal = false)
        {
            //Get the context we are removing
            MenuContext menuContext = GetLastMenuContext();
            // Set by the modal or non-modal pop when the newly exposed context IsPendingRemove.
            // Only that one further pop happens here; further pending contexts are handled by the
            // recursive call.
            bool autoPopNextContext = false;
            if (menuContext == null)
            {
                return;
            }
            string name = menuContext.Handler != null ? menuContext.Handler.name : "(no menu)";
            IDrasarioLogger.Log<CoreTags.UI.MenuContext>(GetType().ToString(), "Popping MenuContext of type " + menuContext.GetType() + " , for handler " + name + " , Modal : " + menuContext._IsModal);

            //Storing type of context being popped
            Type contextTypePopped = menuContext.GetType();

            //Modal branch or non modal branch
            if (HasModalMenuContextSet && !ignoreModal)
            {
                PopModalMenuContext(ref menuContext, ref autoPopNextContext);
            }
            else
            {
                PopNonModalMenuContext(ref menuContext, ref autoPopNextContext);
            }

            //Event Notification
            if (_contextTypeRemoveEvent != null)
                _contextTypeRemoveEvent(contextTypePopped);
            // menuContext now holds the context that became last, or null, not the removed one.
            if (_contextChangeEvent != null)
                _contextChangeEvent(menuContext);

            //Pop next context (won't be called on recursion)
            if(autoPopNextContext)
                PopCurrentContext();
        }

        /// <summary>
        /// Pop all the menu contexts until the last context is a MenuContext of type classType (cannot be first level).
        /// </summary>
        /// <type param="classType">The type of the menu context.</type>
        public void PopToContextType(Type classType)
        {
            // The loop ends when the context stack and modal branch are empty, so a type that is
            // not present empties everything instead of looping forever.
            while((!_contextLeaf.IsRoot || _modalLeaf != null) && !IsLastContextOfType(classType))
            {
                PopCurrentContext();
            }
        }

        /// <summary>
        /// Pop to the context, the targeted context will become the last one.
        /// </summary>
        /// <param name="context">The new last context.</param>
        /// <param name="ignoreModal">If True, will ignore modal when popping.</param>
        public void PopToContext(MenuContext context, bool ignoreModal = false)
        {
            //If the context is not in the branch, do nothing
            if(!IsContextInCurrentBranch(context)) return;

            // IsContextInCurrentBranch checks the modal branch for modal contexts, so a modal
            // target can be reached here even if ignoreModal is true. In that case the loop keeps
            // popping until the tree is empty.
            while ((!_contextLeaf.IsRoot || _modalLeaf != null) && !IsLastContext(context, ignoreModal))
            {
                PopCurrentContext(ignoreModal);
            }
        }

        /// <summary>
        /// Clear all the menu contexts (including the first level).
        /// </summary>
        public void PopAll()
        {
            while(!_contextLeaf.IsRoot || _modalLeaf != null)
            {
                PopCurrentContext();
            }
        }

        /// <summary>
        /// Remove the most recent context and directly go to the next leaf (to manage tabs for example).
        /// </summary>
        public virtual bool SwitchContextBranch(bool ignoreModal = false)
        {
            // Refusing while a modal is set keeps the open modal above the branch it was opened
            // from.
            if (HasModalMenuContextSet && !ignoreModal)
                return false; //Can't natively switch context if there's a modal set

            //Search the next branch that is not a dead branch, could be null if no new branch found.
            MenuContextTreeNode newBranch = NextContextBranch(_contextLeaf);
            if (newBranch == null)
                return false;

            // A branch whose context is pending removal is removed and replaced with a neighbour,
            // possibly null. In that case the leaf does not move.
            newBranch = ManageDeadBranch(newBranch);
            if (newBranch == null)
                return false; //Ending on a dead branch

            //Manage the infos before switching
            _contextLeaf.Context.OnMenuLostFocus(new MenuContextFocusInfos(MenuContextFocusType.SwitchBranch, newBranch.Context));
            _contextLeaf = newBranch;
            _contextLeaf.Context.OnMenuHasFocus(new MenuContextFocusInfos(MenuContextFocusType.SwitchBranch, newBranch.Context));

            if (_contextChangeEvent != null)
            {
                _contextChangeEvent(_contextLeaf.Context);
            }
            return true;
        }

        /// <summary>
        /// Will search a context in all the hierarchy and try to remove it.
        /// </summary>
        /// <param name="context">The context to remove.</param>
        public void RemoveContextInAllHierarchy(MenuContext context)
        {
            RemoveContext(context, true);
        }

        /// <summary>
        /// Remove a menu context from the structure.
        /// </summary>
        /// <param name="context">The menu context to remove.</param>
        public void RemoveContext(MenuContext context, bool searchAllHierarchy = false)
        {
            // Read before the null check so that the type removed-event can report it after the
            // node is gone.
            Type classType = context != null ? context.GetType() : null;
            MenuContext pendingRemoveContext = null;

            if (context == null)
            {
                return;
            }

            string name = context.Handler != null ? context.Handler.name : "(no menu)";
            IDrasarioLogger.Log<CoreTags.UI.MenuContext>(GetType().ToString(), "Removing MenuContext of type " + context.GetType() + " , for handler " + name + " , Modal : " + context._IsModal);

            // Removing the visible context goes through a normal pop, so focus is handed back and
            // pending-remove contexts are auto-popped.
            if (IsLastContext(context))
            {
                PopCurrentContext();
                return;
            }

            //get the node we want to remove
            MenuContextTreeNode contextNode = null;
            if (searchAllHierarchy)
            {
                contextNode = FindContextNodeInAllHierarchy(context);
            }
            else
            {
                contextNode = FindContextNodeInCurrentBranch(context);
            }

            if (contextNode != null)
            {
                // Only a node that is both a leaf and the current context or modal leaf moves the
                // leaf pointer. Any other node just gets OnRemove and is detached, and focus stays
                // where it was.
                if (contextNode.IsLeaf && (contextNode == _contextLeaf || contextNode == _modalLeaf))
                {
                    // pendingRemoveContext is set when the fallback leaf is itself pending
                    // removal. It is removed recursively after the events, so each removal raises
                    // its own notifications.
                    RemoveLeafContext(contextNode, ref pendingRemoveContext);
                }
                else
                {
                    // An inner node that still has children is detached with its whole subtree,
                    // but OnRemove runs only on its own context.
                    contextNode.Context.OnRemove();
                }
                contextNode.TryRemoveFromTree(false);

                //Event notification
                if (_contextTypeRemoveEvent != null)
                    _contextTypeRemoveEvent(classType);
                if (_contextChangeEvent != null)
                    _contextChangeEvent(context);
                if (pendingRemoveContext != null)
                {
                    RemoveContext(pendingRemoveContext, searchAllHierarchy);
                }
            }
            else
            {
                IDrasarioLogger.LogError<CoreTags.UI.MenuContext>($"{GetType().Name}", "No such context to remove");
            }
        }

        /// <summary>
        /// Remove all menu contexts of the type classType.
        /// </summary>
        /// <param name="classType">The type of the contexts to remove. Will not remove first level contexts.</param>
        public void RemoveAllContextType(Type classType)
        {
            // hasTreeChanged controls whether events are raised at all. hasLeafChanged controls
            // whether the new last context receives focus.
            bool hasTreeChanged = false;
            bool hasLeafChanged = false;

            MenuContextFocusType removeType = MenuContextFocusType.PopNonModal;
            //Remove from the end of the tree, keeping the order of the tree to pop them in the correct order
            MenuContextTreeNode contextNode = _modalLeaf;
            while (contextNode != null)
            {
                if (contextNode.Context == null || !TryRemoveModalMenuContextOfType(classType, ref contextNode, ref hasTreeChanged, ref hasLeafChanged, ref removeType))
                {
                    contextNode = contextNode.Parent;
                }
            }

            contextNode = _contextLeaf;
            // The root has a null context and is never removed, so the walk stops at the root.
            // First-level contexts below it can still match.
            while (!contextNode.IsRoot)
            {
                // The match is on the exact type, unlike GetContextByType, which uses
                // IsAssignableFrom.
                if (contextNode.Context == null || !TryRemoveNonModalMenuContextOfType(classType, ref contextNode, ref hasTreeChanged, ref hasLeafChanged, ref removeType))
                {
                    contextNode = contextNode.Parent;
                }
            }

            if (hasTreeChanged)
            {
                MenuContext lastContext = GetLastMenuContext();
                if (lastContext == null)
                {
                    IDrasarioLogger.LogError<CoreTags.UI.MenuContext>($"MenuContextManager", $"RemoveAllContextType{classType}" + " lastContext is null !");
                }
                else if (hasLeafChanged)
                {
                    // removeType reflects the last leaf removed, so a modal leaf removal followed
                    // by a non-modal one reports PopNonModal.
                    lastContext.OnMenuHasFocus(new MenuContextFocusInfos(removeType, lastContext));
                }

                if (_contextChangeEvent != null)
                {
                    _contextChangeEvent(GetLastMenuContext());
                }
                if (_contextTypeRemoveEvent != null)
                {
                    // This reports classType once more for the whole call.
                    // Removals of classType itself were already reported per node.
                    _contextTypeRemoveEvent(classType);
                }
            }
        }

        /// <summary>
        /// Returns true if the context is the first level context.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public bool IsFirstContext(MenuContext context)
        {
            // First-level contexts are exactly the direct children of the root. The comparison is
            // by reference.
            List<MenuContextTreeNode> childrenList = _contextTree.Children;
            for (int i = 0, count = childrenList.Count; i < count; ++i)
            {
                if (childrenList[i].Context == context)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true if the context is the leaf of a hierarchy.
        /// </summary>
        /// <param name="context">The context to check.</param>
        /// <returns></returns>
        public bool IsContextLeaf(MenuContext context)
        {
            // If the context is not anywhere in the hierarchy, contextNode is null and IsLeaf
            // throws. With a modal set, only the modal leaf counts as a leaf.
            MenuContextTreeNode contextNode = FindContextNodeInAllHierarchy(context);
            if (_modalLeaf != null && _modalLeaf != contextNode)
            {
                return false;
            }
            return contextNode.IsLeaf;
        }

        /// <summary>
        /// Returns true if the context is the most recent one.
        /// </summary>
        /// <param name="context">The context to check.</param>
        public bool IsLastContext(MenuContext context, bool ignoreModal = false)
        {
            if (ignoreModal)
                return IsLastNonModalContext(context);

            // A modal being set hides the context leaf, so the non-modal leaf only counts as last
            // when no modal exists.
            return (_contextLeaf.Context == context && _modalLeaf == null) ||
                (_modalLeaf != null && _modalLeaf.Context == context);
        }

        /// <summary>
        /// Returns true if the context is the most recent non modal one.
        /// </summary>
        /// <param name="context">The context to check.</param>
        public bool IsLastNonModalContext(MenuContext context)
        {
            return context == GetLastNonModalContext();
        }

        /// <summary>
        /// Returns true if there is no MenuContext in the stack.
        /// </summary>
        /// <param name="ignoreList">An optional list where we ignore menu context type that aren't important for us. If every types provided in the list don't contain items, it's considered empty.</param>
        /// <returns>True if the stack contained something else than what is provided in the ignore list provided in parameter or if it doesn't contain any MenuContext.</returns>
        public bool IsEmpty(List<Type> ignoreList = null)
        {
            if (ignoreList == null || ignoreList.Count <= 0)
            {
                // The stack is empty when the leaf is on the root and no modal is set, even if
                // other first-level branches still hold contexts.
                return _contextLeaf.IsRoot && _modalLeaf == null;
            }
            else
            {
                // With an ignore list, the whole context tree and modal tree are checked, not just
                // the current branches.
                return (_contextLeaf.IsRoot || ContainAtMostContextTypes(_contextTree, ignoreList)) && (_modalLeaf == null || ContainAtMostContextTypes(_modalTree, ignoreList));
            }
        }

        /// <summary>
        /// Returns true if the context type is the MenuContext last added to the stack.
        /// </summary>
        /// <param name="classType">The type to check.</param>
        /// <param name="ignoreList">An optional list where we ignore menu context type that aren't important for us.</param>
        /// <returns>True if its the most recent type of the queue.</returns>
        public bool IsLastContextOfType(Type classType, List<Type> ignoreList = null)
        {
            return GetLastContextType(ignoreList) == classType;
        }


        /// <summary>
        /// Search a context of type contextType in all the hierarchy of context.
        /// </summary>
        /// <param name="contextType">The type of the context we are looking for.</param>
        /// <returns>The context we are searching.</returns>
        public MenuContext FindContext(Type contextType)
        {
            MenuContextTreeNode contextNode = FindContextNodeInAllHierarchy(contextType);
            if (contextNode != null)
                return contextNode.Context;
            return null;
        }

        /// <summary>
        /// Search the handler of a selectable object in its parents, and get its context.
        /// </summary>
        /// <param name="selectableObject">The source object from the research.</param>
        /// <returns>The context of the handler we are looking for.</returns>
        public MenuContext FindContextOfSelectable(GameObject selectableObject)
        {
            if (selectableObject != null)
            {
                // The search includes inactive parents (includeInactive true), so a selectable
                // inside a hidden handler still resolves to that handler's context.
                BaseUIHandler baseUIHandler = selectableObject.GetComponentInParent<BaseUIHandler>(true);
                if (baseUIHandler != null)
                {
                    MenuContext context = baseUIHandler.MenuContext;
                    if (context != null)
                    {
                        return context;
                    }
                    IDrasarioLogger.LogError<CoreTags.UI.MenuContext>($"{GetType().Name}", "Could not find context. Handler is : " + baseUIHandler.GetType());
                    return null;
                }
            }
            IDrasarioLogger.LogError<CoreTags.UI.MenuContext>($"{GetType().Name}", "Could not find the selectable or the handler of the selectable.");
            return null;
        }

        /// <summary>
        /// Find the most recent context that is not in the ignore list I add to method.
        /// </summary>
        /// <param name="ignoreList">An optional list where we ignore menu context type that aren't important for us.</param>
        /// <returns>The last MenuContext of the queue. Returns null if the queue is empty or only filled with MenuContexts that are contained in the ignoreList.</returns>
        public MenuContext GetLastContext(List<Type> ignoreList = null)
        {
            return GetLastMenuContext(ignoreList);
        }

        /// <summary>
        /// Find the most recent context that is in the hierarchy of an interactible menu.
        /// </summary>
        /// <returns>The right most child that is interactable. Returns null if the queue is empty or only filled with MenuContexts that are contained in the ignoreList.</returns>
        public MenuContext GetLastInteractableContext(List<Type> ignoreList = null)
        {
            MenuContext context = GetLastMenuContext(ignoreList);
            if (context == null)
                return null;

            // Nested interactable contexts win over the last context, unless their type is in the
            // ignore list.
            MenuContext childInteractable = context.GetInteractableContext();
            if (childInteractable != null)
            {
                if(ignoreList == null || !ignoreList.Contains(childInteractable.GetType()))
                    return childInteractable;
            }
            return context;
        }

        /// <summary>
        /// Find the most recent context type that is not in the ignore list I add to method.
        /// </summary>
        /// <param name="ignoreList">An optional list where we ignore menu context type that aren't important for us.</param>
        /// <returns>The type of the last MenuContext of the queue. Returns null if the queue is empty or only filled with MenuContexts that are contained in the ignoreList.</returns>
        public Type GetLastContextType(List<Type> ignoreList = null)
        {
            MenuContext context = GetLastMenuContext(ignoreList);
            if (context == null)
                return null;
            return context.GetType();
        }

        /// <summary>
        /// Returns true if the context local list of context contains only the context types provided in the list, excluding first level contexts.
        /// </summary>
        /// <param name="typeList">The types to search in the context stack.</param>
        /// <returns></returns>
        public bool ContainOnlyTypes(List<Type> typeList)
        {
            // The root node has a null context and is skipped, so the first-level context is still
            // checked. Only the current modal and context branches are inspected.
            for (MenuContextTreeNode contextNode = _modalLeaf; contextNode != null; contextNode = contextNode.Parent)
            {
                if ((contextNode.Context != null) && // if not root
                    !typeList.Contains(contextNode.Context.GetType()))
                {
                    return false;
                }
            }

            for (MenuContextTreeNode contextNode = _contextLeaf; contextNode != null; contextNode = contextNode.Parent)
            {
                if ((contextNode.Context != null) && // if not root
                    !typeList.Contains(contextNode.Context.GetType()))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gets the context of the most recent instance that was added from a certain type.
        /// </summary>
        /// <param name="classType">The type that is compared to see if it's instance exists in the current stack.</param>
        /// <returns>The context that was found</returns>
        public MenuContext GetContextByType(Type classType)
        {
            MenuContext menuContext = null;
            // Each loop keeps overwriting the match while walking towards the root, so the node
            // closest to the root wins. Because the context branch is walked last, a match there
            // beats any modal match.
            for (MenuContextTreeNode contextNode = _modalLeaf; contextNode != null; contextNode = contextNode.Parent)
            {
                if ((contextNode.Context != null) && classType.IsAssignableFrom(contextNode.Context.GetType()))
                {
                    menuContext = contextNode.Context;
                }
            }

            for (MenuContextTreeNode contextNode = _contextLeaf; contextNode != null; contextNode = contextNode.Parent)
            {
                if ((contextNode.Context != null) && classType.IsAssignableFrom(contextNode.Context.GetType()))
                {
                    menuContext = contextNode.Context;
                }
            }

            return menuContext;
        }

        /// <summary>
        /// Check if the context type exists in modal branch.
        /// </summary>
        /// <param name="classType">The type that is compared to see if it's instance exists in the current stack.</param>
        public bool ContainTypeInModals(Type classType)
        {
            MenuContextTreeNode contextNode = _modalLeaf;
            MenuContext menuContext = null;
            for (; contextNode != null; contextNode = contextNode.Parent)
            {
                menuContext = contextNode.Context;
                if ((menuContext != null) && menuContext.GetType() == classType)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks if a certain instance type exists in the current stack.
        /// </summary>
        /// <param name="classType">The type that is compared to see if it's instance exists in the current stack.</param>
        /// <returns>True if the instance was found in the stack</returns>
        public bool ContainType(Type classType, bool searchInAllbranchs = false)
        {
            // The all-branches path compares the other way round: node type IsAssignableFrom
            // classType. So it matches contexts whose type is a base of classType. It only looks
            // at first-level contexts and their direct children.
            if (searchInAllbranchs == false)
            {
                return GetContextByType(classType) != null;
            }

            MenuContextTreeNode node = null;
            // Check all child
            {
                List<MenuContextTreeNode> childrenList = _contextTree.Children;
                for (int i = 0, count = childrenList.Count; i < count; ++i)
                {
                    node = childrenList[i];
                    if ((node.Context != null) && node.Context.GetType().IsAssignableFrom(classType))
                    {
                        return true;
                    }
                    else
                    {
                        if (childrenList[i].Children.Find(item => item.Context != null && item.Context.GetType().IsAssignableFrom(classType)) != null)
                        {
                            return true;
                        }
                    }
                }
            }

            {
                List<MenuContextTreeNode> childrenList = _contextTree.Children;
                for (int i = 0, count = childrenList.Count; i < count; ++i)
                {
                    node = childrenList[i];
                    if ((node.Context != null) && node.Context.GetType().IsAssignableFrom(classType))
                    {
                        return true;
                    }
                    else
                    {
                        if (node.Children.Find(item => item.Context != null && item.Context.GetType().IsAssignableFrom(classType)) != null)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Get the most recent non modal context.
        /// </summary>
        /// <returns>The context.</returns>
        public MenuContext GetLastNonModalContext()
        {
            // Returns null for the root leaf, since the root's context is null.
            if (_contextLeaf == null)
                return null;

            return _contextLeaf.Context;
        }

        /// <summary>
        /// Get the most recent modal context.
        /// </summary>
        /// <returns>The context.</returns>
        public MenuContext GetLastModalContext()
        {
            if (_modalLeaf == null)
                return null;

            return _modalLeaf.Context;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Push a context of type modal on top of the last one.
        /// </summary>
        /// <param name="menuContextToAdd">The modal menu context to add.</param>
        protected void PushModalContext(MenuContext menuContextToAdd, MenuContextTreeNode nodeToAdd)
        {
            // Tells whether a modal chain already exists, which decides between stacking and
            // starting a new modal tree.
            bool addModaltype = HasModalMenuContextSet;

            //Get precedent context
            MenuContext lastContext = GetLastMenuContext();

            //This context will no longer have the focus
            if (lastContext != null)
            {
                lastContext.OnMenuLostFocus(new MenuContextFocusInfos(MenuContextFocusType.ModalSet, menuContextToAdd));
            }

            //Has a modal already :
            if (addModaltype)
            {
                //Check if the new modal should be put in the worldspace (NOT UI) branch
                //or if the modal should just be pushed on top of the last context
                if (lastContext.IsGameDriven && !menuContextToAdd.IsGameDriven)
                {
                    //Push the modal context above the last worldspace context
                    MenuContextTreeNode worldspaceNode = _modalLeaf.Parent;
                    // Climbs past game-driven modal ancestors to the nearest UI one. A null result
                    // means the whole chain is game-driven and the new node becomes the modal
                    // root.
                    while (worldspaceNode != null && worldspaceNode.Context.IsGameDriven)
                    {
                        worldspaceNode = worldspaceNode.Parent;
                    }
                    if (worldspaceNode != null)
                    {
                        // Only the leaf is detached from worldspaceNode. With a chain longer than
                        // one game-driven node above worldspaceNode, the moved node and its
                        // intermediate parents can differ.
                        worldspaceNode.TryDetachChild(_modalLeaf);
                        worldspaceNode.AddChild(nodeToAdd);
                    }
                    else
                    {
                        _modalTree = nodeToAdd;
                    }

                    //Push the precedent modal context on top of the new menu branch
                    nodeToAdd.AddChild(_modalLeaf);

                    //Manage the focus events
                    menuContextToAdd.OnContextPushed();

                    menuContextToAdd.OnMenuLostFocus(new MenuContextFocusInfos(MenuContextFocusType.ModalSet, lastContext));

                    if (lastContext != null)
                        lastContext.OnMenuHasFocus(new MenuContextFocusInfos(MenuContextFocusType.ModalSet, lastContext));
                }
                else
                {
                    // AddChild returns the added node, which becomes the new modal leaf. The
                    // previous modal already got its lost-focus call above.
                    _modalLeaf = _modalLeaf.AddChild(nodeToAdd);
                    menuContextToAdd.OnContextPushed();
                }
            }
            //Set the new modal
            else
            {
                _modalTree = nodeToAdd;
                _modalLeaf = nodeToAdd;
                menuContextToAdd.OnContextPushed();
            }
        }

        protected void PushNonModalContext(MenuContext menuContextToAdd, MenuContextTreeNode nodeToAdd)
        {
            // Read before GoToContext, which may pop or switch branches and so change what is
            // visible.
            bool checkFormanager = HasModalMenuContextSet;

            if (menuContextToAdd.OwnerContext != null)
            {
                // Pushing a context with an owner first moves the stack to that owner, popping
                // anything above it, so the new context lands directly under its owner.
                GoToContext(menuContextToAdd.OwnerContext);
            }

            //Add the new node
            MenuContext lastContext = GetLastMenuContext();

            //This context will no longer have the focus
            if (lastContext != null)
            {
                // With a modal set, this is the modal leaf losing focus, which is given back just
                // below.
                lastContext.OnMenuLostFocus(new MenuContextFocusInfos(MenuContextFocusType.PushNonModal, menuContextToAdd));
            }
            _contextLeaf = _contextLeaf.AddChild(nodeToAdd);
            menuContextToAdd.OnContextPushed();

            // The modal keeps the focus: the pushed context loses it again and the previous
            // (modal) context regains it.
            if (checkFormanager)
            {
                menuContextToAdd.OnMenuLostFocus(new MenuContextFocusInfos(MenuContextFocusType.ModalSet, lastContext));

                if (lastContext != null)
                    lastContext.OnMenuHasFocus(new MenuContextFocusInfos(MenuContextFocusType.ModalSet, lastContext));
            }
        }

        /// <summary>
        /// Pop the modal branch or do nothing if there is no modal context.
        /// </summary>
        private void PopModalMenuContext(ref MenuContext menuContext, ref bool autoPopNextContext)
        {
            MenuContext contextLostingFocus = menuContext;

            //Remove the tree node
            menuContext.OnRemove();
            // Cleared so that, if no context remains, the caller raises its change event with
            // null.
            menuContext = null;

            //We remove the last modal, either we push again the next one or we just reset the modal branch
            MenuContextTreeNode parent = _modalLeaf.Parent;
            _modalLeaf.TryRemoveFromTree(false);
            _modalLeaf = parent;
            if (parent == null)
            {
                // With no parent left, the modal chain is empty, so the modal root is cleared too.
                // HasModalMenuContextSet becomes false.
                _modalTree = parent;
            }

            //Get the new last context
            menuContext = GetLastMenuContext();


            if (menuContext != null)
            {
                // A pending-remove context never gets focus; the caller pops it next.
                if (menuContext.IsPendingRemove)
                {
                    autoPopNextContext = true;
                    return;
                }

                menuContext.OnMenuHasFocus(new MenuContextFocusInfos(MenuContextFocusType.PopModal, contextLostingFocus));
            }
        }

        /// <summary>
        /// Pop the branch.
        /// </summary>
        private void PopNonModalMenuContext(ref MenuContext menuContext, ref bool autoPopNextContext)
        {
            //Get the last non modal context (menuContext could returned a modal context)
            menuContext = GetLastNonModalContext();

            MenuContext contextLostingFocus = menuContext;

            //Remove the tree node
            menuContext.OnRemove();
            // OnRemove may itself remove the node and move the leaf, for example through
            // RemoveContext. If so, the node is not removed a second time below.
            bool contextChanged = menuContext != GetLastNonModalContext();
            menuContext = null;

            //If the leaf has changed, either there was context in this branch and we manage the fallback branch or the leaf was empty and we removed it.
            //If there was not removal, ignore it, it means we are probably in a sub branch relative to a context. So nothing to remove
            if (contextChanged || RemoveLastNonModalNode())
            {
                menuContext = GetLastMenuContext();

                if (menuContext != null)
                {
                    if(menuContext.IsPendingRemove)
                    {
                        autoPopNextContext = true;
                        return;
                    }

                    menuContext.OnMenuHasFocus(new MenuContextFocusInfos(MenuContextFocusType.PopNonModal, contextLostingFocus));
                }
            }
        }

        /// <summary>
        /// Manage the context if isPendingRemove.
        /// </summary>
        /// <param name="node">The node to test.</param>
        /// <returns>The new branch, null if we failed to manage the dead branch.</returns>
        private MenuContextTreeNode ManageDeadBranch(MenuContextTreeNode node)
        {
            if (node.Context.IsPendingRemove)
            {
                bool isFirstContext = IsFirstContext(node.Context);
                MenuContextTreeNode parent = node.Parent;
                RemoveContextInAllHierarchy(node.Context);

                if (isFirstContext)
                {
                    // If a first-level branch was removed, the next branch is searched from the
                    // current leaf again. If it was a nested node, its parent becomes the new leaf
                    // candidate.
                    return NextContextBranch(_contextLeaf);
                }
                else
                {
                    return parent;
                }
            }
            return node;
        }

        private void RemoveLeafContext(MenuContextTreeNode contextNode, ref MenuContext pendingRemoveContext)
        {
            // The fallback must be computed while contextNode still hangs in the tree, because it
            // uses the node's parent and siblings.
            _contextLeaf = LookForFallbackBranchAfterRemove(contextNode);
            MenuContextFocusType removeType = MenuContextFocusType.PopNonModal;
            removeType = contextNode.Context._IsModal ? MenuContextFocusType.PopModal : MenuContextFocusType.PopNonModal;
            contextNode.Context.OnRemove();
            // The root holds no context; in that case no one gets focus.
            if (_contextLeaf != _contextTree && _contextLeaf.Context != null)
            {
                MenuContext lastContext = _contextLeaf.Context;
                if (lastContext.IsPendingRemove)
                {
                    pendingRemoveContext = lastContext;
                }
                else if(IsLastContext(lastContext))
                {
                    lastContext.OnMenuHasFocus(new MenuContextFocusInfos(removeType, lastContext));
                }
            }
        }

        private bool TryRemoveModalMenuContextOfType(Type typeToRemove, ref MenuContextTreeNode node, ref bool hasTreeChanged, ref bool hasLeafChanged, ref MenuContextFocusType removeType)
        {
            Type nodeContextType = node.Context.GetType();
            if (nodeContextType == typeToRemove)
            {
                hasTreeChanged = true;
                if (node.IsLeaf)
                {
                    hasLeafChanged = true;
                    // For a leaf match, the modal leaf moves to its parent, which is the next node
                    // checked by the walk.
                    _modalLeaf = node.Parent;
                    if (_modalLeaf == null)
                        _modalTree = null;
                    removeType = MenuContextFocusType.PopModal;
                }
                node.Context.OnRemove();
                MenuContextTreeNode nodeParent = node.Parent; //The next one in the loop, which the Parent will be lost after removal 
                node.TryRemoveFromTree(false);
                node = nodeParent;

                //Event notification
                if (_contextTypeRemoveEvent != null)
                    _contextTypeRemoveEvent(nodeContextType);
                return true;
            }
            return false;
        }

        private bool TryRemoveNonModalMenuContextOfType(Type typeToRemove, ref MenuContextTreeNode node, ref bool hasTreeChanged, ref bool hasLeafChanged, ref MenuContextFocusType removeType)
        {
            Type nodeContextType = node.Context.GetType();
            if (nodeContextType == typeToRemove)
            {
                hasTreeChanged = true;
                if (node.IsLeaf)
                {
                    hasLeafChanged = true;
                    // The fallback can be a sibling branch, not the parent, so the leaf may jump
                    // sideways while the walk continues up the old path.
                    _contextLeaf = LookForFallbackBranchAfterRemove(node);
                    removeType = MenuContextFocusType.PopNonModal;
                }
                node.Context.OnRemove();
                MenuContextTreeNode nodeParent = node.Parent; //The next one in the loop, which the Parent will be lost after removal 
                node.TryRemoveFromTree(false);
                node = nodeParent;

                //Event notification
                if (_contextTypeRemoveEvent != null)
                    _contextTypeRemoveEvent(nodeContextType);
                return true;
            }
            return false;
        }
 

        /// <summary>
        /// Remove last node (to pop the last context) in non modal branches. This method will also remove the useless branch.
        /// </summary>
        protected bool RemoveLastNonModalNode()
        {
            // The root is never removed. Returns false when the branch is already empty, so the
            // caller gives no focus.
            if (_contextLeaf != null && !_contextLeaf.IsRoot)
            {
                // The fallback must be looked up before the node is detached, since it reads the
                // node's parent and siblings.
                MenuContextTreeNode fallbackBranchAfterRemove = LookForFallbackBranchAfterRemove(_contextLeaf);

                _contextLeaf.TryRemoveFromTree(false);
                _contextLeaf = fallbackBranchAfterRemove;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Get the tree node of context in all the context hierarchy (search in all branches)
        /// </summary>
        protected MenuContextTreeNode FindContextNodeInAllHierarchy(MenuContext context, bool usePostOrder = true)
        {
            MenuContextTreeNode result = null;
            
            // Post-order is the default. Either way the context tree is searched before the modal
            // tree, so a context present in both resolves to the non-modal node.
            if (usePostOrder)
            {
                result = _contextTree.SearchContextPostOrder(context);
                if (result == null && _modalTree != null)
                    result = _modalTree.SearchContextPostOrder(context);
            }
            else
            {
                result = _contextTree.SearchContextPreOrder(context);
                if (result == null && _modalTree != null)
                    result = _modalTree.SearchContextPreOrder(context);
            }
            return result;
        
        }

        protected MenuContextTreeNode FindContextNodeInAllHierarchy(Type contextType, bool usePostOrder = true)
        {
            MenuContextTreeNode result = null;
            
            if (usePostOrder)
            {
                result = _contextTree.SearchContextPostOrder(contextType);
                if (result == null && _modalTree != null)
                    result = _modalTree.SearchContextPostOrder(contextType);
            }
            else
            {
                result = _contextTree.SearchContextPreOrder(contextType);
                if (result == null && _modalTree != null)
                    result = _modalTree.SearchContextPreOrder(contextType);
            }
            return result;
        }

        /// <summary>
        /// Get the tree node of context in the current branch only. Can return null if context is not found !
        /// </summary>
        protected MenuContextTreeNode FindContextNodeInCurrentBranch(MenuContext context)
        {
            // Modal contexts are looked up in the modal chain only when one exists; everything
            // else uses the context chain. A type search never looks at modals.
            if (context != null && context._IsModal && _modalLeaf != null)
            {
                return _modalLeaf.SearchContextInParents(context);
            }
            if (_contextLeaf != null)
                return _contextLeaf.SearchContextInParents(context);
            return null;
        }

        /// <summary>
        /// Get the tree node of context in the current branch only. Can return null if context is not found !
        /// </summary>
        protected MenuContextTreeNode FindContextNodeInCurrentBranch(Type contextType)
        {
            if (_contextLeaf != null)
                return _contextLeaf.SearchContextInParents(contextType);
            return null;
        }

        public bool IsContextInCurrentBranch(MenuContext context)
        {
            return FindContextNodeInCurrentBranch(context) != null;
        }

        /// <summary>
        /// Returns true if the list of types contains only the provided types in a tree !
        /// </summary>
        protected bool ContainAtMostContextTypes(MenuContextTreeNode node, List<Type> list)
        {
            // A root with a null context still recurses into its children. A non-root node with a
            // null context counts as matching.
            if (node == null || (!node.IsRoot && node.Context == null))
                return true;

            if (node.Context != null && !list.Contains(node.Context.GetType()))
            {
                return false;
            }
            else
            {
                bool result = true;
                for (int i = 0; i < node.ChildCount; i++)
                {
                    // &= keeps evaluating every child even after a false, so the result is the AND
                    // of all subtrees.
                    result &= ContainAtMostContextTypes(node.Children[i], list);
                }
                return result;
            }
        }

        /// <summary>
        /// Search the last context in the current branch, excluding those in the ignoreList.
        /// </summary>
        /// <returns></returns>
        protected MenuContext GetLastMenuContext(List<Type> ignoreList = null)
        {
            if (ignoreList == null || ignoreList.Count <= 0)
            {
                // Without an ignore list, a set modal always hides the context leaf.
                if (_modalLeaf == null)
                {
                    if (_contextLeaf == null)
                        return null;
                    else
                        return _contextLeaf.Context;
                }
                else
                {
                    return _modalLeaf.Context;
                }
            }
            else
            {
                MenuContext result = null;
                if (_modalLeaf != null)
                {
                    result = GetLastContextFromNode(_modalLeaf, ignoreList);
                }
                if (result == null && _contextLeaf != null)
                {
                    // With an ignore list, when every modal is ignored, the search continues down
                    // the context chain from its leaf.
                    result = GetLastContextFromNode(_contextLeaf, ignoreList);
                }
                return result;
            }
        }

        /// <summary>
        /// Search the last context in the node hierarchy, excluding those in the ignoreList.
        /// </summary>
        /// <returns></returns>
        protected MenuContext GetLastContextFromNode(MenuContextTreeNode node, List<Type> ignoreList)
        {
            // Stops at the root (null context), so a fully ignored chain yields null.
            if (node == null || node.Context == null)
                return null;
            MenuContext result = node.Context;
            if (!ignoreList.Contains(result.GetType()))
            {
                return result;
            }
            else
            {
                return GetLastContextFromNode(node.Parent, ignoreList);
            }
        }

        /// <summary>
        /// Get the branch to fall back to once a node is removed.
        /// </summary>
        protected MenuContextTreeNode LookForFallbackBranchAfterRemove(MenuContextTreeNode nodeToBeRemoved)
        {
            // When the current leaf is not under the removed node, the fallback is the root, not
            // the current leaf. Callers that remove a side branch therefore move the leaf to the
            // root.
            if (_contextLeaf == null || _contextLeaf.IsRoot || !_contextLeaf.IsChildOf(nodeToBeRemoved))
            {
                return _contextTree;
            }

            // Sibling branches take priority: the next branch is chosen when the parent has other
            // children. An only child falls back to its parent, which then becomes a leaf.
            if (nodeToBeRemoved.Parent.ChildCount != 1)
            {
                return NextContextBranch(nodeToBeRemoved);
            }
            else
            {
                return nodeToBeRemoved.Parent;
            }
        }

        /// <summary>
        /// Returns the lowest hierarchy MenuContextTreeNode node.
        /// </summary>
        /// <param name="node">Offsetting node, will only traverse it's child.</param>
        /// <returns></returns>
        protected MenuContextTreeNode NextContextBranch(MenuContextTreeNode node)
        {
            if (node == null || node.IsRoot)
                return null;

            MenuContextTreeNode child = node;
            node = node.Parent;
            for (; node != null; node = node.Parent)
            {
                List<MenuContextTreeNode> list = node.Children;
                // IndexOf returns -1 for a missing child, which gives nextIndex 0 and skips to the
                // next level. The last child gives nextIndex equal to Count and also climbs.
                int nextIndex = list.IndexOf(child) + 1;
                if (0 < nextIndex && nextIndex < list.Count)
                {
                    node = list[nextIndex];
                    break;
                }
                child = node;
            }

            // Climbing past the root means node was in the last branch, so it wraps to the first
            // first-level child. This throws if the root has no children.
            if (node == null)
                node = _contextLeaf.Root.Children[0];
            else if (!node.IsLeaf)
                node = node.Children[0];

            // Always descends through the first child, so the result is the leftmost leaf of the
            // next subtree.
            while (!node.IsLeaf)
            {
                node = node.Children[0];
            }
            return node;
        }

        #endregion
    }
}
