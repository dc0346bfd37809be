// host [SCRIPT] [--without NAME]...: starts the game with the plug-ins and reads commands, one a line, from
// the script file or, without one, from standard input. --without leaves a plug-in out (GUID or assembly name).
using System;
using System.Collections.Generic;
using System.IO;

namespace FanRunnerHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string script = null;
            var without = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--without" && i + 1 < args.Length) without.Add(args[++i]);
                else script = args[i];
            }
            var host = new GameHost(AppContext.BaseDirectory, without);
            host.Start();
            TextReader input = script != null ? new StreamReader(script) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
                if (!host.Execute(line)) return 0;
            host.Quit();
            return 0;
        }
    }
}
