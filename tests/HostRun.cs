using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tests;

/// <summary>
/// Starts the built host the way a user does, in a private copy of the game folder, with settings
/// written to the plugins' config files, and returns everything it printed.
/// </summary>
internal sealed class HostRun
{
    private static readonly string Game = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "game"));
    internal readonly string Root = Path.Combine(Path.GetTempPath(), "primeswamp-" + Guid.NewGuid().ToString("N"));
    private readonly Dictionary<string, List<string>> config = new();
    private readonly List<string> options = new();
    internal HostRun()
    {
        foreach (var file in Directory.GetFiles(Game, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(Game, file);
            if (relative.StartsWith(Path.Combine("BepInEx", "config"))) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, relative)));
            File.Copy(file, Path.Combine(Root, relative));
        }
    }
    /// <summary>
    /// The NPC plugin alone, with settlements enabled.
    /// </summary>
    internal static HostRun NpcSettlements() => new HostRun().Without("002_WelroNorPrimeSwampRevival").Set("com.prime.swampnpcs", "Spawning", "EnableSettlements", "true");
    /// <summary>
    /// A world created before the mods were installed, with settlements enabled.
    /// </summary>
    internal static HostRun OldWorld() => new HostRun().With("-oldworld").Set("com.prime.swampnpcs", "Spawning", "EnableSettlements", "true");
    internal static readonly string[] KillBonemass = { "spawn Bonemass", "hit Bonemass 100000" };
    /// <summary>
    /// The output from the first <paramref name="from"/> up to the next <paramref name="to"/> (null: to the end).
    /// </summary>
    internal static string Between(string text, string from, string to = null) { int start = text.IndexOf(from); int end = to == null ? text.Length : text.IndexOf(to, start); return text.Substring(start, end - start); }
    internal static int Count(string text, string what) => Regex.Matches(text, Regex.Escape(what)).Count;
    internal string Plugins => Path.Combine(Root, "BepInEx", "plugins");
    /// <summary>
    /// Rewrites a file of the installed game copy, e.g. a plugin's data file.
    /// </summary>
    internal HostRun Edit(string relative, Func<string, string> change) { var path = Path.Combine(Plugins, relative); File.WriteAllText(path, change(File.ReadAllText(path))); return this; }
    internal HostRun With(string option) { options.Add(option); return this; }
    internal HostRun Without(string pluginFolder) { Directory.Delete(Path.Combine(Plugins, pluginFolder), true); return this; }
    internal HostRun Set(string guid, string section, string key, string value)
    {
        if (!config.TryGetValue(guid, out var lines)) config[guid] = lines = new List<string>();
        lines.Add("[" + section + "]"); lines.Add(key + " = " + value);
        return this;
    }
    internal string Run(params string[] console) => RunWorld("TestWorld", console);
    internal string RunWorld(string world, params string[] console)
    {
        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
        foreach (var (guid, lines) in config) File.WriteAllLines(Path.Combine(Root, "BepInEx", "config", guid + ".cfg"), lines);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root };
        foreach (var argument in new[] { Path.Combine(Root, "Host.dll"), "-world", world }.Concat(options)) start.ArgumentList.Add(argument);
        using var process = Process.Start(start);
        var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
        foreach (var line in console) process.StandardInput.WriteLine(line);
        process.StandardInput.Close();
        if (!process.WaitForExit(240000)) process.Kill(true);
        return output.Result + error.Result;
    }
}
