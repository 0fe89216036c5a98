// Stand-in for the game executable (SOLTAZA.exe): starts the loader stand-in the way the game starts BepInEx,
// runs frames of the engine stand-in, and quits cleanly (OnApplicationQuit, then OnDestroy).
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program {
    private static int Main(string[] args) {
        int frames = args.Length > 0 ? int.Parse(args[0]) : 120;
        Chainloader.Start(Assembly.GetEntryAssembly().Location);
        for (int i = 0; i < frames; i++) StandInPlayer.Frame();
        StandInPlayer.Quit();
        return 0;
    }
}
