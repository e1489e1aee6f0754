// Stand-in for the mod loader's start-up: finds plugin DLLs under BepInEx/plugins, orders them by dependencies and starts them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static GameObject ManagerObject { get; private set; }
        public static ManualLogSource Log { get; } = new("BepInEx");
        private static readonly Dictionary<string, string> pluginDlls = new(StringComparer.OrdinalIgnoreCase);
        private static bool resolving;

        public static void Start(string gameDirectory)
        {
            Paths.SetGameRoot(gameDirectory);
            if (!resolving) { AssemblyLoadContext.Default.Resolving += Resolve; resolving = true; }
            var candidates = new Dictionary<string, (PluginInfo Info, Type Type)>();
            foreach (var assembly in LoadPluginAssemblies())
                foreach (var type in PluginTypes(assembly))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    // A GUID seen again is skipped here, so the first type in path and name order
                    // wins, while BepInEx keeps the copy with the highest version.
                    if (candidates.ContainsKey(meta.GUID) || PluginInfos.ContainsKey(meta.GUID)) { Log.LogWarning($"Skipping [{meta.Name} {meta.Version}]: GUID {meta.GUID} is already taken"); continue; }
                    // Only BepInPlugin and BepInDependency are read; the BepInIncompatibility and
                    // BepInProcess attributes, which BepInEx honours, never stop a plugin here.
                    var info = new PluginInfo { Metadata = meta, Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(), Location = assembly.Location, TypeName = type.FullName };
                    candidates.Add(meta.GUID, (info, type));
                }
            Log.LogInfo($"{candidates.Count} plugins to load");
            if (!ManagerObject) { ManagerObject = new GameObject("PluginManager"); UnityEngine.Object.DontDestroyOnLoad(ManagerObject); }
            int started = 0;
            foreach (var guid in Order(candidates.ToDictionary(c => c.Key, c => c.Value.Info)))
            {
                var (info, type) = candidates[guid];
                // Only the presence of a hard dependency is checked, while BepInEx also refuses a
                // plugin whose dependency is loaded at a version below MinimumVersion.
                var missing = info.Dependencies.Where(d => d.Hard && !PluginInfos.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0) { Log.LogError($"Could not load [{info.Metadata.Name} {guid}] because it has a missing dependency: {string.Join(", ", missing)}"); continue; }
                Log.LogInfo($"Loading [{info}]");
                PluginInfos[guid] = info;
                // The engine prints an exception thrown by Awake itself; one that escapes AddComponent is logged here.
                try { ManagerObject.AddComponent(type); started++; }
                catch (Exception e)
                {
                    while (e is TargetInvocationException { InnerException: not null } t) e = t.InnerException;
                    Log.LogError($"Error loading [{info}]: {e}");
                    if (info.Instance == null) PluginInfos.Remove(guid);
                }
            }
            Log.LogInfo($"{started} of {candidates.Count} plugins started");
        }

        private static IEnumerable<Assembly> LoadPluginAssemblies()
        {
            if (!Directory.Exists(Paths.PluginPath)) { Log.LogWarning("No plugin folder at " + Paths.PluginPath); return Array.Empty<Assembly>(); }
            var host = new HashSet<string>(((AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string) ?? "")
                .Split(Path.PathSeparator).Select(Path.GetFileNameWithoutExtension), StringComparer.OrdinalIgnoreCase);
            foreach (var path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                string name;
                try { name = AssemblyName.GetAssemblyName(path).Name; } catch (BadImageFormatException) { continue; }
                if (host.Contains(name) || Loaded(name) != null) continue;
                pluginDlls.TryAdd(name, path);
            }
            var loaded = new List<Assembly>();
            foreach (var name in pluginDlls.Keys.ToArray())
                try { loaded.Add(Loaded(name) ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(pluginDlls[name])); }
                catch (Exception e) { Log.LogError($"Could not load {pluginDlls[name]}: {e.Message}"); }
            return loaded;
        }

        private static IEnumerable<Type> PluginTypes(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e)
            {
                Log.LogWarning($"{assembly.GetName().Name}: some types could not be loaded: {e.LoaderExceptions.FirstOrDefault()?.Message}");
                types = e.Types.Where(t => t != null).ToArray();
            }
            return types.Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .OrderBy(t => t.FullName, StringComparer.Ordinal);
        }

        // Depth-first: every known dependency (hard or soft) comes before its dependent; cycles are cut where met.
        private static List<string> Order(Dictionary<string, PluginInfo> plugins)
        {
            var order = new List<string>(); var seen = new HashSet<string>();
            void Visit(string guid)
            {
                if (!seen.Add(guid)) return;
                foreach (var d in plugins[guid].Dependencies.Select(d => d.DependencyGUID).Where(plugins.ContainsKey).OrderBy(g => g, StringComparer.Ordinal)) Visit(d);
                order.Add(guid);
            }
            foreach (var guid in plugins.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);
            return order;
        }

        private static Assembly Loaded(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase));

        private static Assembly Resolve(AssemblyLoadContext context, AssemblyName name)
        {
            var found = Loaded(name.Name);
            if (found != null) return found;
            return pluginDlls.TryGetValue(name.Name, out var path) ? context.LoadFromAssemblyPath(path) : null;
        }
    }
}
