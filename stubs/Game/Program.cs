// The host's entry point, standing in for the game with BepInEx: loads the content (the default
// catalog beside the program, or the path given), starts the plug-ins with the config folder at
// BepInEx/config under the working directory (Risk of Options only with --riskofoptions), then runs
// one command a line from standard input.
using System;
using System.IO;
using System.Linq;

namespace Game
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var catalog = args.FirstOrDefault(a => !a.StartsWith("--")) ?? Path.Combine(AppContext.BaseDirectory, "catalog.txt");
            var host = new Host(catalog, Path.Combine("BepInEx", "config"), args.Contains("--riskofoptions"), Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                try
                {
                    if (!host.Execute(line)) return;
                }
                catch (Exception e)
                {
                    // A mistyped command (an unknown key, a missing number) ends only that command.
                    Console.WriteLine("Command failed: " + (e.InnerException ?? e).Message);
                }
            }
        }
    }
}
