// The loader's and the player's part: starts the plugin as the loader does, loads the stand-in
// world, then plays the commands of a file (its argument) or of standard input, one a line.
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Session.Start();
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : System.Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
                Session.Run(line);
            return 0;
        }
    }
}
