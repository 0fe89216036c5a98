// Stand-in for the BepInEx 5 mod loader (BepInEx.dll): the attributes, paths, logging and plug-in base class the
// plug-in uses, plus a chainloader that loads plug-ins from BepInEx/plugins the way the loader does.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
        public string GUID { get; private set; }
        public string Name { get; private set; }
        public Version Version { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute {
        public BepInProcess(string processName) { ProcessName = processName; }
        public string ProcessName { get; private set; }
    }

    public static class Paths {
        public static string ExecutablePath { get; internal set; }
        public static string GameRootPath { get; internal set; }
        public static string BepInExRootPath { get; internal set; }
        public static string PluginPath { get; internal set; }
    }

    /// <summary>
    /// Unlike BepInEx's BaseUnityPlugin, this one has neither a Config nor an Info member, so only
    /// Logger is available to plug-ins.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected BaseUnityPlugin() {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
        }
        protected ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Configuration {
    /// <summary>Present so the namespace exists; the plug-in reads no loader configuration.</summary>
    public sealed class ConfigFile { }
}

namespace BepInEx.Logging {
    /// <summary>Writes each line to the console and to BepInEx/LogOutput.log.</summary>
    public sealed class ManualLogSource {
        private static readonly object Gate = new object();
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; private set; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        /// <summary>
        /// In BepInEx, ManualLogSource only raises log events that registered listeners write out.
        /// This one writes to the console and file itself and has no Debug, Message or Fatal level.
        /// </summary>
        private void Log(string level, object data) {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            lock (Gate) {
                Console.WriteLine(line);
                if (Paths.BepInExRootPath != null) File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
        }
    }
}

namespace BepInEx.Bootstrap {
    /// <summary>
    /// BepInEx splits this work between Chainloader.Initialize, which takes the executable path,
    /// and a parameterless Start, and orders plug-ins by their declared dependencies. This stub
    /// does both in Start and adds plug-ins in file order without dependency checks.
    /// </summary>
    public static class Chainloader {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Sets the paths for the game at executablePath, then adds every plug-in class found in the
        /// assemblies of BepInEx/plugins (and its folders) to one GameObject, unless its BepInProcess
        /// attributes name another executable.
        /// </summary>
        public static void Start(string executablePath) {
            Paths.ExecutablePath = executablePath;
            Paths.GameRootPath = Path.GetDirectoryName(executablePath);
            Paths.BepInExRootPath = Path.Combine(Paths.GameRootPath, "BepInEx");
            Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
            Directory.CreateDirectory(Paths.PluginPath);
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            string process = Path.GetFileName(executablePath);
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories)) {
                Type[] types;
                try { types = Assembly.LoadFrom(file).GetTypes(); }
                catch (BadImageFormatException) { continue; }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (Type type in types) {
                    BepInPlugin plugin = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                    if (plugin == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    BepInProcess[] processes = (BepInProcess[])Attribute.GetCustomAttributes(type, typeof(BepInProcess));
                    if (processes.Length > 0 && !Array.Exists(processes, p => string.Equals(p.ProcessName, process, StringComparison.OrdinalIgnoreCase))) {
                        Log.LogWarning("Skipping " + plugin.GUID + ": not for " + process);
                        continue;
                    }
                    Log.LogInfo("Loading [" + plugin.Name + " " + plugin.Version + "]");
                    ManagerObject.AddComponent(type);
                }
            }
        }

        private static Assembly Resolve(object sender, ResolveEventArgs args) {
            string file = new AssemblyName(args.Name).Name + ".dll";
            foreach (string path in Directory.GetFiles(Paths.PluginPath, file, SearchOption.AllDirectories)) return Assembly.LoadFrom(path);
            return null;
        }
    }
}
