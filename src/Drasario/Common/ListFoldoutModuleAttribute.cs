/*
 * Foldout attribute for lists that stores which foldouts to draw as a set of combinable flags.
 */
using System;

namespace Drasario.Common
{
    public class ListFoldoutModuleAttribute : FoldoutModuleAttribute
    {
        /// <summary>
        /// Each value is a separate bit, so they combine with |. The constructor default,
        /// FoldoutOnList | FoldoutsOnItems, equals 3.
        /// </summary>
        [Flags]
        public enum FoldoutBehaviour
        {
            FoldoutOnList = 1 << 0,
            FoldoutsOnItems = 1 << 1,
            NoFoldoutOnList = 1 << 2,
        }

        public FoldoutBehaviour Behaviour;

        public ListFoldoutModuleAttribute(FoldoutBehaviour foldoutBehaviour = FoldoutBehaviour.FoldoutOnList | FoldoutBehaviour.FoldoutsOnItems)
        {
            this.Behaviour = foldoutBehaviour;
        }
    }
}
