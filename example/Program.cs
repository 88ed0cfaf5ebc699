// Starts the stand-in game with the plug-in and reads one player action per line. With the
// argument epicloot the stand-in loader also holds Epic Loot, loaded before the plug-in.
using System;
using BepInEx.Bootstrap;

public static class Program
{
    public static void Main(string[] args)
    {
        if (Array.IndexOf(args, "epicloot") >= 0) Chainloader.LoadPlugins(typeof(EpicLootAPI.EpicLoot).Assembly.Location);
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
