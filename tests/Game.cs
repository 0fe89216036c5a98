using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Soltaza.Accessibility.Tests
{
    /// <summary>
    /// Starts the plug-in the way the host does (loader stand-in, then frames) in the game folder
    /// the build lays out beside the tests, and removes every file a run wrote when disposed.
    /// </summary>
    internal sealed class Game : IDisposable
    {
        internal static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
        internal static readonly string BepInExRoot = Path.Combine(Root, "BepInEx");
        internal static readonly string PluginDir = Path.Combine(BepInExRoot, "plugins");
        private static readonly string[] Written = {
            Path.Combine(BepInExRoot, "LogOutput.log"), Path.Combine(BepInExRoot, "Soltaza.Accessibility.bootstrap.log"),
            Path.Combine(PluginDir, "accessibility.xml"), Path.Combine(PluginDir, "speech-probe.xml"), Path.Combine(PluginDir, "ui-settings.xml"),
        };
        private readonly string _speech = Path.GetTempFileName();
        private bool _quit;

        internal Game(int frames = 1)
        {
            setenv("SOLTAZA_TOLK_OUTPUT", _speech, 1);
            Chainloader.Start(Path.Combine(Root, "SOLTAZA.exe"));
            Frames(frames);
        }

        internal static void WritePluginFile(string name, string text) { File.WriteAllText(Path.Combine(PluginDir, name), text); }

        internal void Frames(int count) { for (int i = 0; i < count; i++) StandInPlayer.Frame(); }

        /// <summary>Lines that reached the Tolk stand-in, as "interrupt flag TAB text".</summary>
        internal List<string> Spoken() { return File.Exists(_speech) ? File.ReadAllLines(_speech).ToList() : new List<string>(); }

        internal string Log() { string path = Path.Combine(BepInExRoot, "LogOutput.log"); return File.Exists(path) ? File.ReadAllText(path) : ""; }

        internal void Quit() { if (!_quit) { _quit = true; StandInPlayer.Quit(); } }

        public void Dispose()
        {
            Quit();
            StandInPlayer.Reset();
            unsetenv("SOLTAZA_TOLK_OUTPUT");
            File.Delete(_speech);
            Clean();
        }

        // The Tolk stand-in reads its output file with getenv, which Mono's managed environment does not reach.
        [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
        [DllImport("libc")] private static extern int unsetenv(string name);

        private static void Clean() { foreach (string path in Written) File.Delete(path); }
    }
}
