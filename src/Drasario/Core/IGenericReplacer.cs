/*
 * Swaps one value into every component of an array and can later put each component's earlier
 * value back. Replace records each component's current value in a list aligned by index with the
 * array, then sets the shared Replaceable on each. Restore walks the array again and sets the
 * value recorded at the same index. Start applies the serialized starting state through the
 * guarded methods of IReplacer.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.CoreUI;
using UnityEngine;

namespace Drasario.Core
{
    public abstract class IGenericReplacer<t_MonoBehaviour , t_Replaceable> : IReplacer 
        where t_MonoBehaviour : MonoBehaviour
    {
        [SerializeField] private State _startingState;

        /// <summary>
        /// Index i holds the value component i had before the last Replace; null components get a
        /// default placeholder so later indices stay aligned.
        /// </summary>
        private List<t_Replaceable> _oldReplaceablesList = new List<t_Replaceable>();


        protected abstract t_Replaceable Replaceable{ get; }
        protected abstract t_MonoBehaviour[] MonoBehaviourArray{ get; }



        //-------------------------------------------------------------------------------------------------
        protected abstract t_Replaceable GetCurrentReplaceable( t_MonoBehaviour monoBehaviour);

        protected abstract bool TrySetReplaceable( t_MonoBehaviour monoBehaviour, t_Replaceable replaceable );


        //-------------------------------------------------------------------------------------------------
        protected override void Replace()
        {
            t_Replaceable replaceable = Replaceable;

            // Only one set of earlier values is kept; through ReplaceIfNeeded, IReplacer's guard
            // stops a second Replace from overwriting it before Restore.
            _oldReplaceablesList.Clear();
            
            t_MonoBehaviour[] monoBehaviourArray = MonoBehaviourArray;

            for ( int i = 0, imax = monoBehaviourArray.Length
                ; i < imax
                ; ++i )
            {
                t_MonoBehaviour ui = monoBehaviourArray[i];
                if ( ui == null )
                {
                    IDrasarioLogger.LogError<CoreUITags>(GetType().Name, "Incorrect data");
                    _oldReplaceablesList.Add(default);
                    continue;
                }

                t_Replaceable current  = GetCurrentReplaceable( ui );
                _oldReplaceablesList.Add( current );

                TrySetReplaceable( ui, replaceable );
            }
        }


        //-------------------------------------------------------------------------------------------------
        protected override void Restore()
        {
            int oldReplaceableCount = _oldReplaceablesList.Count;
            // Nothing was ever recorded, so there is nothing to restore.
            if ( oldReplaceableCount <= 0 )
                return;
            
            t_MonoBehaviour[] monoBehaviourArray = MonoBehaviourArray;
            for ( int i = 0, imax = monoBehaviourArray.Length; i < imax; ++i )
            {
                t_MonoBehaviour ui = monoBehaviourArray[i];
                
                if ( ui == null )
                {
                    IDrasarioLogger.LogError<CoreUITags>(GetType().Name, "Incorrect data");
                    continue;
                }
                else if ( i >= oldReplaceableCount )
                    continue;

                // Indices at or past the recorded count were skipped above, so components added
                // after the last Replace keep their value; 3 recorded values with a 5-element
                // array restore indices 0 to 2.
                t_Replaceable replaceable = _oldReplaceablesList[i];
                TrySetReplaceable( ui, replaceable );
            }
        }

        

        //-------------------------------------------------------------------------------------------------
        protected virtual void Start()
        {
            // Since IReplacer starts in the Restored state, Restored does nothing here, Replaced
            // runs Replace, and None leaves the components untouched.
            switch ( _startingState )
            {
                case (State.Restored):
                    RestoreIfNeeded();
                    break;
                
                case ( State.Replaced ):
                    ReplaceIfNeeded();
                    break;
            }
        }

        
        //-------------------------------------------------------------------------------------------------
        protected virtual void OnDestroy()
        {
            _oldReplaceablesList?.Clear();
            _oldReplaceablesList = null;
        }
    }
}
