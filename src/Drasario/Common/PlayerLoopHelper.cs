/*
 * Edits Unity's player loop by reading the current loop, changing its subsystem arrays and writing
 * the whole loop back with SetPlayerLoop. Methods can be attached to or detached from the update
 * delegate of a top-level phase such as Update. Custom leaf systems can be appended to a phase,
 * inserted after a named leaf, or removed by type. The private array helpers never resize in
 * place: they build a new array one longer or shorter, and the caller stores it into the phase
 * before the loop is set.
 */
using System;

using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace Drasario.Common
{
    public static class PlayerLoopHelper
    {
        public static void AddMethodToPlayerLoopUpdate(PlayerLoopSystem.UpdateFunction method)
        {
            AddMethodToPlayerLoop(method, typeof(Update));
        }

        public static void RemoveMethodFromPlayerLoopUpdate(PlayerLoopSystem.UpdateFunction method)
        {
            RemoveMethodFromPlayerLoop(method, typeof(Update));
        }

        public static void AddMethodToPlayerLoop(PlayerLoopSystem.UpdateFunction method, Type updateType)
        {
            // Find the update player loop system, which takes care of executing main logic
            PlayerLoopSystem playerLoopSystem = PlayerLoop.GetCurrentPlayerLoop();
            // PlayerLoopSystem is a struct but subSystemList is an array, so changing
            // subSystems[i] below edits the same array that playerLoopSystem holds, and
            // SetPlayerLoop sees the change.
            PlayerLoopSystem[] subSystems = playerLoopSystem.subSystemList;
            for (int i = 0; i < subSystems.Length; ++i)
            {
                // Find the player loop system that has the same type that updateType argument
                if (subSystems[i].type == updateType)
                {
                    // Only the first top-level phase whose type matches is changed; if none
                    // matches, the loop is written back unchanged.
                    subSystems[i].updateDelegate += method;
                    break;
                }
            }

            // update the player loop system so that the method is called during update
            PlayerLoop.SetPlayerLoop(playerLoopSystem);
        }

        public static void RemoveMethodFromPlayerLoop(PlayerLoopSystem.UpdateFunction method, Type updateType)
        {
            // Find the update player loop system, which takes care of executing main logic
            PlayerLoopSystem playerLoopSystem = PlayerLoop.GetCurrentPlayerLoop();
            PlayerLoopSystem[] subSystems = playerLoopSystem.subSystemList;
            for (int i = 0; i < subSystems.Length; ++i)
            {
                // Find the player loop system that has the same type that updateType argument
                if (subSystems[i].type == updateType)
                {
                    // Removing a method that was never added leaves the delegate as it was.
                    subSystems[i].updateDelegate -= method;
                    break;
                }
            }

            // update the player loop system so that the method is no longer called during update
            PlayerLoop.SetPlayerLoop(playerLoopSystem);
        }

        public static void AddLeafSystemToPlayerLoopUpdateList(PlayerLoopSystem playerLoopSystem, Type updateType)
        {
            PlayerLoopSystem updatePlayerLoopSystem = PlayerLoop.GetCurrentPlayerLoop();
            PlayerLoopSystem[] subSystems = updatePlayerLoopSystem.subSystemList;

            for (int i = 0; i < subSystems.Length; i++)
            {
                if (subSystems[i].type == updateType)
                {
                    // AddSystem copies the phase's current leaf list, so the matched phase needs a
                    // non-null subsystem list. The new leaf runs last in that phase.
                    subSystems[i].subSystemList = AddSystem(subSystems[i].subSystemList, playerLoopSystem);
                    break;
                }
            }

            PlayerLoop.SetPlayerLoop(updatePlayerLoopSystem);
        }


        /// <summary>
        /// The leaf is placed right after the found index, so it runs after the named system.
        /// </summary>
        public static void InsertLeafSystemToPlayerLoop(PlayerLoopSystem playerLoopSystem, Type insertAfterSubSystemType)
        {
            PlayerLoopSystem updatePlayerLoopSystem = PlayerLoop.GetCurrentPlayerLoop();
            PlayerLoopSystem[] subSystems = updatePlayerLoopSystem.subSystemList;

            for (int i = 0; i < subSystems.Length; i++)
            {
                PlayerLoopSystem[] leafSystems = subSystems[i].subSystemList;
                // Searches the leaves inside every top-level phase. The break leaves only this
                // inner loop, so each phase containing the target type gets one copy of the new
                // leaf, placed after the first match.
                for (int j = leafSystems.Length, k = 0; k < j; ++k)
                {
                    if (leafSystems[k].type == insertAfterSubSystemType)
                    {
                        // Example: leaves [A, B, C] with target B give k = 1 and insertion at 2,
                        // producing [A, B, X, C]. Since k + 1 is at most the length,
                        // InsertSystem's fallback is not reached from here.
                        subSystems[i].subSystemList = InsertSystem(subSystems[i].subSystemList, playerLoopSystem, k + 1);
                        break;
                    }
                }
            }

            PlayerLoop.SetPlayerLoop(updatePlayerLoopSystem);
        }

        public static void RemoveLeafSystemFromPlayerLoop(PlayerLoopSystem playerLoopSystem)
        {
            // Find the update player loop system, which takes care of executing main logic
            var updatePlayerLoopSystem = PlayerLoop.GetCurrentPlayerLoop();
            var subSystems = updatePlayerLoopSystem.subSystemList;
            for (int i = 0; i < subSystems.Length; i++)
            {
                var leafSystems = subSystems[i].subSystemList;
                // Phases without leaves are skipped.
                if (leafSystems == null) continue;
                for (int j = leafSystems.Length, k = 0; k < j; ++k)
                {
                    // Matches by type only, so any leaf of the same type qualifies, but only the
                    // first such leaf in each phase is removed.
                    if (leafSystems[k].type == playerLoopSystem.type)
                    {
                        subSystems[i].subSystemList = RemoveSystem(subSystems[i].subSystemList, k);
                        break;
                    }
                }
            }

            // update the player loop system so that the system is no longer called
            PlayerLoop.SetPlayerLoop(updatePlayerLoopSystem);
        }

        private static PlayerLoopSystem[] AddSystem(PlayerLoopSystem[] formerSystems, PlayerLoopSystem systemToAdd)
        {
            var prevLength = formerSystems.Length;
            var newSubSystemList = new PlayerLoopSystem[prevLength + 1];

            Array.Copy(formerSystems, newSubSystemList, prevLength);
            newSubSystemList[prevLength] = systemToAdd;

            return newSubSystemList;
        }

        private static PlayerLoopSystem[] InsertSystem(PlayerLoopSystem[] formerSystems, PlayerLoopSystem systemToAdd, int insertionIndex)
        {
            var prevLength = formerSystems.Length;

            // An index equal to the length is allowed and means append; anything outside 0 to
            // length logs a warning and appends instead.
            if (insertionIndex < 0 || insertionIndex > prevLength)
            {
                IDrasarioLogger.LogWarning<ILoggerTag>($"Can't add system at index {insertionIndex} since former systems count is only {prevLength}. Will add it to the end instead.");
                return AddSystem(formerSystems, systemToAdd);
            }

            var newSubSystemList = new PlayerLoopSystem[prevLength + 1];
            Array.Copy(formerSystems, newSubSystemList, insertionIndex);
            // Shifts the tail one slot right to open insertionIndex; for length 3 and index 2,
            // element 2 moves to slot 3.
            Array.Copy(formerSystems, insertionIndex, newSubSystemList, insertionIndex + 1, prevLength - insertionIndex);
            newSubSystemList[insertionIndex] = systemToAdd;

            return newSubSystemList;
        }

        private static PlayerLoopSystem[] RemoveSystem(PlayerLoopSystem[] formerSystems, int indexToRemove)
        {
            var prevLength = formerSystems.Length;
            // Needs a valid index into a non-empty array. For [A, B, C] and index 1, the two loops
            // copy A and then C, giving [A, C].
            var newSubSystemList = new PlayerLoopSystem[prevLength - 1];
            for (int i = 0; i < indexToRemove; i++)
            {
                newSubSystemList[i] = formerSystems[i];
            }
            for (int i = indexToRemove + 1; i < prevLength; i++)
            {
                newSubSystemList[i - 1] = formerSystems[i];
            }
            return newSubSystemList;
        }
    }
}
