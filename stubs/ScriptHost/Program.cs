// Stand-in for the game's script host (not the real game): the program that starts it.
using System;

namespace ScriptHost
{
    public static class Program
    {
        /// <summary>Loads the scripts folder beside this program (or under the folder given) and passes it typed lines until quit.</summary>
        public static int Main(string[] args)
        {
            string gameRoot = args.Length > 0 ? args[0] : AppDomain.CurrentDomain.BaseDirectory;
            ScriptDomain host = ScriptDomain.Start(gameRoot);
            string line;
            while (host.Running && (line = Console.ReadLine()) != null)
                host.Do(line);
            ScriptDomain.Stop(host);
            return 0;
        }
    }
}
