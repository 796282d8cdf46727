// Stand-in for the interaction app (not the real one): the program that starts it.
using System;

namespace InteractionApp
{
    public static class Program
    {
        public static int Main()
        {
            using (var app = new AppServer())
            {
                app.Start();
                Console.WriteLine("type: CODE [viewer] [quantity] [duration-ms] | stop [CODE] | poll | keepalive | again | quit");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                    app.Send(line);
            }
            return 0;
        }
    }
}
