using System;
using System.IO;

namespace Example
{
    /// <summary>
    /// Usage: Example [--data DIR] [--size WxH] [SCRIPT]. Runs the editor on the commands of the
    /// script file, or of standard input, one a line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = "data", script = null;
            int width = 960, height = 540;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data") data = args[++i];
                else if (args[i] == "--size")
                {
                    var parts = args[++i].Split('x');
                    width = int.Parse(parts[0]);
                    height = int.Parse(parts[1]);
                }
                else script = args[i];
            }
            try
            {
                var player = new Player(data, width, height, Console.Out);
                using (var reader = script == null ? Console.In : new StreamReader(script))
                {
                    player.RunScript(reader);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                Environment.Exit(1);
            }
            // A render still running would keep the process alive.
            Environment.Exit(0);
            return 0;
        }
    }
}
