// The start: does the engine's part and no more. It runs the game assembly's
// [RuntimeInitializeOnLoadMethod] hooks in the engine's order and prints each one it runs.
using System;
using System.Reflection;
using UnityEngine.StandIn;

namespace Drasario.Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Assembly game = Assembly.Load("Drasario");
            int ran = 0;
            LoadHooks.RunAll(game, hook =>
            {
                ran++;
                Console.WriteLine($"load hook: {hook.DeclaringType.FullName}.{hook.Name}");
            });
            Console.WriteLine($"load hooks run: {ran}");
            return 0;
        }
    }
}
