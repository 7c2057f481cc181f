using System;
using System.Threading;

namespace example
{
    /// <summary>
    /// Does LCD Smartie's part: creates the plug-in, asks its refresh interval, and that often prints
    /// the two display lines of player N (the argument, 0 by default) as an LCD with a 7-bit
    /// character set shows them. Runs until stopped.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            string player = args.Length > 0 ? args[0] : "0";
            ssplugin.LCDSmartie plugin = new ssplugin.LCDSmartie();
            // Thread.Sleep takes milliseconds, so the interval is taken as milliseconds.
            int interval = plugin.GetMinRefreshInterval();
            while (true)
            {
                // function1 and function2 give the two display lines, and function3 then cuts each
                // character to seven bits, as the LCD shows it.
                Console.WriteLine(plugin.function3(plugin.function1(player, ""), ""));
                Console.WriteLine(plugin.function3(plugin.function2(player, ""), ""));
                Thread.Sleep(interval);
            }
        }
    }
}
