// The start: loads the plug-ins into the game stand-in, then reads the player's actions from standard
// input, one a line, runs the engine's frames and prints what the screen would show.
using System;
using System.IO;

namespace CyviLio.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            World world = World.Start(args.Length > 0 ? args[0] : null);
            var actions = new Actions(world, System.Console.Out);
            System.Console.WriteLine("config folder: " + world.ConfigPath);
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                if (!actions.Run(line)) break;
            }
            actions.Run("quit");
            return 0;
        }
    }
}
