using System;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace Drasario.Common
{
    /// <summary>
    /// Same operations as PlayerLoopHelper, but a positioned insert lands after the named system.
    /// </summary>
    public static class PlayerLoopHelpers
    {
        public static void AddMethodToPlayerLoopUpdate(PlayerLoopSystem.UpdateFunction method)
        {
            AddMethodToPlayerLoop(method, typeof(Update));
        }

        public static void RemoveMethodToPlayerLoopUpdate(PlayerLoopSystem.UpdateFunction method)
        {
            RemoveMethodToPlayerLoop(method, typeof(Update));
        }

        public static void AddMethodToPlayerLoop(PlayerLoopSystem.UpdateFunction method, Type updateType)
        {
            // Find the update player loop system, which takes care of executing main logic
            PlayerLoopSystem playerLoopSystem = PlayerLoop.GetCurrentPlayerLoop();
            PlayerLoopSystem[] subSystems = playerLoopSystem.subSystemList;
            for (int i = 0, count = subSystems.Length; i < count; ++i)
            {
                // Find the player loop system that has the same type that updateType argument
                if (subSystems[i].type == updateType)
                {
                    subSystems[i].updateDelegate += method;
                    break;
                }
            }

            // update the player loop system so that the method is called during update
            PlayerLoop.SetPlayerLoop(playerLoopSystem);
        }

        public static void RemoveMethodToPlayerLoop(PlayerLoopSystem.UpdateFunction method, Type updateType)
        {
            // Find the update player loop system, which takes care of executing main logic
            PlayerLoopSystem playerLoopSystem = PlayerLoop.GetCurrentPlayerLoop();
            PlayerLoopSystem[] subSystems = playerLoopSystem.subSystemList;
            for (int i = 0, count = subSystems.Length; i < count; ++i)
            {
                // Find the player loop system that has the same type that updateType argument
                if (subSystems[i].type == updateType)
                {
                    subSystems[i].updateDelegate -= method;
                    break;
                }
            }

            // update the player loop system so that the method is no longer called during update
            PlayerLoop.SetPlayerLoop(playerLoopSystem);
        }

        public static void AddLeafSystemToPlayerLoopUpdateList(PlayerLoopSystem playerLoopSystem, Type updateType)
        {
            var updatePlayerLoopSystem = PlayerLoop.GetCurrentPlayerLoop();
            var subSystems = updatePlayerLoopSystem.subSystemList;

            for (int i = 0, count = subSystems.Length; i < count; ++i)
            {
                if (subSystems[i].type == updateType)
                {
                    subSystems[i].subSystemList = AddSystem(subSystems[i].subSystemList, playerLoopSystem);
                    break;
                }
            }

            PlayerLoop.SetPlayerLoop(updatePlayerLoopSystem);
        }

        public static void AddLeafSystemToPlayerLoop(PlayerLoopSystem playerLoopSystem, Type insertAfterSubSystemType)
        {
            PlayerLoopSystem updatePlayerLoopSystem = PlayerLoop.GetCurrentPlayerLoop();
            var subSystems = updatePlayerLoopSystem.subSystemList;

            for (int i = 0, count = subSystems.Length; i < count; ++i)
            {
                PlayerLoopSystem[] leafSystems = subSystems[i].subSystemList;
                // Top-level systems without children would make this loop throw.
                for (int j = leafSystems.Length, k = 0; k < j; ++k)
                {
                    if (leafSystems[k].type == insertAfterSubSystemType)
                    {
                        // The index is passed so the new system goes right after the match.
                        subSystems[i].subSystemList = AddSystem(subSystems[i].subSystemList, playerLoopSystem, k);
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

            for (int i = 0, count = subSystems.Length; i < count; ++i)
            {
                var leafSystems = subSystems[i].subSystemList;
                if (leafSystems != null)
                {
                    // No break here, so every match is meant to go; walking backwards keeps the
                    // lower indices valid while the list shrinks.
                    for (int j = leafSystems.Length, k = j - 1; k >= 0; --k)
                    {
                        if (leafSystems[k].type == playerLoopSystem.type)
                        {
                            subSystems[i].subSystemList = RemoveSystem(subSystems[i].subSystemList, k);
                        }
                    }
                }
            }

            // update the player loop system so that the system is no longer called
            PlayerLoop.SetPlayerLoop(updatePlayerLoopSystem);
        }

        /// <summary>
        /// A negative index appends; otherwise the new system goes after that index: index 0 in
        /// [A,B] gives [A,new,B].
        /// </summary>
        private static PlayerLoopSystem[] AddSystem(PlayerLoopSystem[] formerSystems, PlayerLoopSystem systemToAdd, int insertionIndex = -1)
        {
            var prevLength = formerSystems.Length;
            var newSubSystemList = new PlayerLoopSystem[prevLength + 1];

            if (insertionIndex < 0)
            {
                Array.Copy(formerSystems, newSubSystemList, prevLength);
                newSubSystemList[prevLength] = systemToAdd;
            }
            else
            {
                // Items up to and including the index keep their place.
                for (int i = 0; i <= insertionIndex; i++)
                {
                    newSubSystemList[i] = formerSystems[i];
                }

                newSubSystemList[insertionIndex + 1] = systemToAdd;

                // The rest shift one place to the right.
                for (int i = insertionIndex + 2; i < prevLength + 1; i++)
                {
                    newSubSystemList[i] = formerSystems[i - 1];
                }
            }

            return newSubSystemList;
        }

        private static PlayerLoopSystem[] RemoveSystem(PlayerLoopSystem[] formerSystems, int indexToRemove)
        {
            var prevLength = formerSystems.Length;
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
