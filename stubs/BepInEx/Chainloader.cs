// Stand-in for the BepInEx loader's chainloader (no loader code): finds the [BepInPlugin] classes in
// BepInEx/plugins/*.dll, orders them by [BepInDependency] and adds each to a game object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every plug-in found under <paramref name="gameRoot"/>/BepInEx/plugins.</summary>
        public static void Start(string gameRoot)
        {
            Paths.SetGameRoot(gameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            var found = new Dictionary<string, PluginInfo>();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Assembly assembly;
                try { assembly = LoadAssembly(dll); }
                catch (BadImageFormatException) { continue; }
                foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                    // A later dll with the same GUID overwrites the earlier one here, by ordinal
                    // path order; the real chainloader keeps only the highest version and logs the
                    // others as skipped.
                    if (meta != null) found[meta.GUID] = new PluginInfo { Metadata = meta, Type = type, Location = dll };
                }
            }

            Log.LogMessage($"{found.Count} plugins to load");
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            var done = new HashSet<string>();
            foreach (PluginInfo info in Order(found))
            {
                var deps = info.Type.GetCustomAttributes<BepInDependency>().ToList();
                // Only the dependency GUID is checked; the real chainloader also refuses a plug-in
                // whose dependency is older than the attribute's minimum version, and honours
                // incompatibility attributes.
                string missing = deps.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !done.Contains(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).FirstOrDefault();
                if (missing != null)
                {
                    Log.LogError($"Could not load [{info.Metadata.Name}] because it needs [{missing}]");
                    continue;
                }
                PluginInfos[info.Metadata.GUID] = info;
                Log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(info.Type);
                    done.Add(info.Metadata.GUID);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError($"Error loading [{info.Metadata.Name}]: {e}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        private static Assembly LoadAssembly(string path)
        {
            AssemblyName name = AssemblyName.GetAssemblyName(path);
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (loaded != null) return loaded;
            try { return Assembly.Load(new AssemblyName(name.FullName)); }
            catch (FileNotFoundException) { return Assembly.LoadFrom(path); }
        }

        /// <summary>Each plug-in comes after the plug-ins it names as dependencies, where they are present.</summary>
        private static IEnumerable<PluginInfo> Order(Dictionary<string, PluginInfo> found)
        {
            var placed = new HashSet<string>();
            var ordered = new List<PluginInfo>();
            void Visit(PluginInfo info, HashSet<string> path)
            {
                if (placed.Contains(info.Metadata.GUID) || !path.Add(info.Metadata.GUID)) return;
                foreach (BepInDependency dep in info.Type.GetCustomAttributes<BepInDependency>())
                {
                    if (found.TryGetValue(dep.DependencyGUID, out PluginInfo before)) Visit(before, path);
                }
                placed.Add(info.Metadata.GUID);
                ordered.Add(info);
            }
            foreach (PluginInfo info in found.Values.OrderBy(i => i.Metadata.GUID, StringComparer.Ordinal)) Visit(info, new HashSet<string>());
            return ordered;
        }
    }
}
