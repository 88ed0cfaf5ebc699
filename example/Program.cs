// Starts the stand-in game with the plug-in and reads one player action per line.
using System;

public static class Program
{
    public static void Main()
    {
        Host host = new Host(Console.Out);
        host.Start();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Console.WriteLine("$ " + line);
            host.Run(line);
        }
    }
}
