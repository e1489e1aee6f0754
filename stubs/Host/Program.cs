// Stand-in for the game's start program: starts the mod loader and a locally hosted world, then feeds console lines to it.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;

/// <summary>
/// Starts the loader, then the world, and runs one 0.05-second frame after each console line; wait
/// SECONDS runs ceil(SECONDS/0.05) frames, so 0.12 gives 3. At a terminal a reader thread queues
/// the typed lines, so frames also run every 50 ms while nothing is typed.
/// </summary>
public static class Program
{
    const float FrameSeconds = 0.05f;

    public static int Main(string[] args)
    {
        string world = "Dev"; bool graphics = true;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "-world" && i + 1 < args.Length) world = args[++i];
            else if (args[i] == "-nographics") graphics = false;
            // A world created before the mods were installed: its locations are planned from the game's own table.
            else if (args[i] == "-oldworld") GameHost.PlanLocationsBeforeMods = true;
            else Console.WriteLine("Ignoring argument " + args[i]);
        }
        Console.WriteLine($"Game host starting: world={world} graphics={graphics} dir={AppContext.BaseDirectory}");
        UnityEngine.Engine.Graphics = graphics;
        BepInEx.Bootstrap.Chainloader.Start(AppContext.BaseDirectory);
        try { GameHost.StartWorld(world, graphics); }
        catch (Exception e) { Console.WriteLine("World start failed: " + e); return 1; }
        Frame();

        BlockingCollection<string> typed = null;
        if (!Console.IsInputRedirected)
        {
            typed = new BlockingCollection<string>();
            new Thread(() => { string l; while ((l = Console.ReadLine()) != null) typed.Add(l); typed.CompleteAdding(); }) { IsBackground = true }.Start();
        }
        string line;
        while ((line = typed == null ? Console.ReadLine() : NextTyped(typed)) != null)
        {
            line = line.Trim();
            if (line.Length == 0) { Frame(); continue; }
            Console.WriteLine("> " + line);
            if (line == "quit") break;
            try { Run(line); }
            catch (Exception e) { Console.WriteLine($"Command '{line}' failed: {e}"); }
            Frame();
        }
        for (int i = 0; i < 5; i++) Frame();
        Console.WriteLine("Game host stopped.");
        return 0;
    }

    // Typed at a terminal: the world keeps running in real time while the console waits.
    static string NextTyped(BlockingCollection<string> typed)
    {
        string line;
        while (!typed.TryTake(out line, 50)) { if (typed.IsCompleted) return null; Frame(); }
        return line;
    }

    static void Run(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts[0] == "wait")
        {
            if (parts.Length != 2 || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) || seconds < 0)
            { Console.WriteLine("Usage: wait SECONDS"); return; }
            int frames = (int)Math.Ceiling(seconds / FrameSeconds - 1e-4);
            for (int i = 0; i < frames; i++) Frame();
            return;
        }
        if (!Terminal.instance) { Console.WriteLine("No console in this world"); return; }
        Terminal.instance.TryRunCommand(line);
    }

    static void Frame()
    {
        try { GameHost.Frame(FrameSeconds); }
        catch (Exception e) { Console.WriteLine("Frame failed: " + e); }
    }
}
