// Starts the host in the current folder and reads commands from standard input, one a line.
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static void Main()
        {
            var host = new GameHost(Directory.GetCurrentDirectory(), Console.WriteLine);
            host.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    if (!host.Run(line)) return;
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            host.Quit();
        }
    }
}
