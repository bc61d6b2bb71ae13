// The example's console: boots the world as host (loading the plug-in DLLs named on the command line
// first), then runs one command per line of standard input and prints what happened after each.
using System;

World world = World.Boot(true, args);
Console.Write(world.Run(""));
for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";)
{
    Console.WriteLine("> " + line.Trim());
    Console.Write(world.Run(line));
}
