// The start: does the engine's part and no more. It runs the load hooks in the engine's order
// (printing each one), then runs frames of the player loop.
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
            Engine.Start(game, null, hook =>
            {
                ran++;
                Console.WriteLine($"load hook: {hook.DeclaringType.FullName}.{hook.Name}");
            });
            Console.WriteLine($"load hooks run: {ran}");
            Engine.RunFrames(60);
            Console.WriteLine("frames run: 60");
            return Engine.ExitCode;
        }
    }
}
