using System.IO;
using CyviLio.Example;

namespace CyviLio.Tests
{
    // A job test's session: a world started as the start starts it, and the player's action lines run on it.
    public abstract class StartSession
    {
        protected World world;

        // Runs the lines (starting the world on the first call; a restart gives a new one) and returns what they printed.
        protected string Run(params string[] lines)
        {
            if (world == null) world = World.Start(null);
            var output = new StringWriter();
            var actions = new Actions(world, output);
            foreach (string line in lines) actions.Run(line);
            world = actions.World;
            return output.ToString();
        }
    }
}
