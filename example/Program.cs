// Does the host's part: loads the game's types, starts the plug-in as BepInEx's chainloader does,
// runs six seconds of frames, paced to the clock so that an edit of the .cfg meanwhile is picked up,
// and prints the log lines.
using System;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

static class Program
{
    static void Main(string[] args)
    {
        string configDir = args.Length > 0 ? args[0] : "./BepInEx/config";
        Logger.LineWritten += Console.WriteLine;
        // The game's assembly is loaded before the plug-ins, as in the game's process.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Player).TypeHandle);
        Chainloader.Start(configDir, typeof(VanillaFix.Plugin).Assembly);
        for (int i = 0; i < 6 * 60; i++)
        {
            Host.RunFrame(1f / 60f);
            System.Threading.Thread.Sleep(1000 / 60);
        }
        Chainloader.Stop();
    }
}
