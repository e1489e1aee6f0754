// Stand-in for the game's console (Terminal): command registry and the built-in commands the host needs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public class ConsoleEventArgs
    {
        public string[] Args; public string FullLine; public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context) { FullLine = line; Context = context; Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries); }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
        public bool TryParameterInt(int i, out int v) { v = 0; return i < Args.Length && int.TryParse(Args[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out v); }
        public bool TryParameterFloat(int i, out float v) { v = 0; return i < Args.Length && float.TryParse(Args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v); }
    }
    public class ConsoleCommand
    {
        public string Command, Description; public ConsoleEvent Action; public bool IsCheat;
        /// <summary>
        /// isNetwork and onlyServer are accepted but dropped in this stub, while the game's console
        /// command keeps them as flags on the command.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false)
        {
            Command = command.ToLowerInvariant(); Description = description; Action = action; IsCheat = isCheat;
            commands[Command] = this;
        }
        public void RunAction(ConsoleEventArgs args) => Action?.Invoke(args);
    }
    public static readonly Dictionary<string, ConsoleCommand> commands = new();
    public static Terminal instance;
    static bool s_builtins;

    public void Awake() { instance = this; AddBuiltins(); }
    /// <summary>
    /// Text goes to standard output in this stub rather than into the game's on-screen console
    /// window.
    /// </summary>
    public void AddString(string text) => Console.WriteLine(text);
    public bool TryRunCommand(string line)
    {
        line = (line ?? "").Trim(); if (line.Length == 0) return false;
        var args = new ConsoleEventArgs(line, this);
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out var cmd)) { AddString("Unknown command: " + args[0]); return false; }
        // IsCheat is never consulted in this stub, so a command marked as a cheat runs even
        // without cheats enabled, which the game's console requires.
        try { cmd.RunAction(args); }
        catch (Exception e) { AddString("Command " + args[0] + " failed: " + (e.GetBaseException().Message)); }
        return true;
    }

    static void Add(string name, string description, ConsoleEvent action) { if (!commands.ContainsKey(name)) new ConsoleCommand(name, description, action); }
    static string V(Vector3 p) => "(" + p.x.ToString("0.00", CultureInfo.InvariantCulture) + ", " + p.y.ToString("0.00", CultureInfo.InvariantCulture) + ", " + p.z.ToString("0.00", CultureInfo.InvariantCulture) + ")";
    static Player Me(ConsoleEventArgs a) { var p = Player.m_localPlayer; if (!p) a.Context.AddString("No local player"); return p; }

    public static void AddBuiltins()
    {
        if (s_builtins) return; s_builtins = true;
        Add("help", "Lists the console commands.", a =>
        {
            foreach (var c in commands.Values.OrderBy(c => c.Command, StringComparer.Ordinal)) a.Context.AddString(c.Command + " - " + c.Description);
        });
        Add("spawn", "spawn NAME [count]: creates objects near the player.", a =>
        {
            var p = Me(a); if (!p) return;
            if (a.Length < 2) { a.Context.AddString("Usage: spawn NAME [count]"); return; }
            int count = a.TryParameterInt(2, out var n) ? Mathf.Max(1, n) : 1;
            if (!ZNetScene.instance.GetPrefab(a[1])) { a.Context.AddString("Missing object " + a[1]); return; }
            for (int i = 0; i < count; i++)
            {
                var at = p.transform.position + p.transform.forward * 3f + Quaternion.Euler(0f, i * 137.5f, 0f) * Vector3.forward * (i == 0 ? 0f : 1.5f);
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                var go = GameHost.SpawnObject(a[1], at, Quaternion.Euler(0f, p.transform.eulerAngles.y + 180f, 0f));
                a.Context.AddString(go ? "SPAWNED " + a[1] + " " + V(go.transform.position) : "Spawning " + a[1] + " failed");
            }
        });
        Add("location", "location NAME: places that location at the player.", a =>
        {
            var p = Me(a); if (!p) return;
            var loc = a.Length > 1 ? ZoneSystem.instance.GetLocation(a[1]) : null;
            if (loc == null) { a.Context.AddString("Missing location " + (a.Length > 1 ? a[1] : "")); return; }
            var pos = p.transform.position; pos.y = ZoneSystem.instance.GetGroundHeight(pos);
            var spawned = new List<GameObject>(); uint before = ZDOMan.instance.m_nextUid;
            ZoneSystem.instance.RegisterLocation(loc, pos, true);
            ZoneSystem.instance.SpawnLocation(loc, UnityEngine.Random.Range(0, 1 << 30), pos, Quaternion.identity, ZoneSystem.SpawnMode.Full, spawned);
            a.Context.AddString("LOCATION " + a[1] + " placed at " + V(pos) + " objects=" + Math.Max(spawned.Count, (int)(ZDOMan.instance.m_nextUid - before)));
        });
        Add("goto", "goto X Z: moves the player there.", a =>
        {
            var p = Me(a); if (!p) return;
            if (!a.TryParameterFloat(1, out var x) || !a.TryParameterFloat(2, out var z)) { a.Context.AddString("Usage: goto X Z"); return; }
            GameHost.MovePlayer(new Vector3(x, 0f, z));
            a.Context.AddString("POS " + V(p.transform.position));
        });
        Add("pos", "Prints the player's position.", a => { var p = Me(a); if (p) a.Context.AddString("POS " + V(p.transform.position)); });
        Add("find", "find TEXT: lists objects whose prefab name contains TEXT.", a =>
        {
            if (a.Length < 2) { a.Context.AddString("Usage: find TEXT"); return; }
            var center = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
            var found = new List<(string, Vector3)>();
            foreach (var zdo in ZDOMan.instance.AllZDOs())
            {
                var name = ZNetScene.instance.GetPrefabName(zdo.GetPrefab());
                if (name.IndexOf(a[1], StringComparison.OrdinalIgnoreCase) < 0) continue;
                var view = ZNetScene.instance.FindInstance(zdo);
                found.Add((name, view ? view.transform.position : zdo.GetPosition()));
            }
            foreach (var f in found.OrderBy(f => Vector3.Distance(f.Item2, center))) a.Context.AddString("FOUND " + f.Item1 + " " + V(f.Item2));
            a.Context.AddString("found " + found.Count);
        });
        Add("setkey", "setkey KEY: sets a global key.", a =>
        {
            if (a.Length < 2) { a.Context.AddString("Usage: setkey KEY"); return; }
            ZoneSystem.instance.SetGlobalKey(a[1]); a.Context.AddString("Setting global key " + a[1]);
        });
        Add("listkeys", "Lists the global keys.", a =>
        {
            var keys = ZoneSystem.instance.GetGlobalKeys();
            a.Context.AddString("Global keys (" + keys.Count + "): " + string.Join(", ", keys));
        });
        Add("hit", "hit NAME [damage]: the player strikes the nearest object of that name.", a =>
        {
            var p = Me(a); if (!p) return;
            if (a.Length < 2) { a.Context.AddString("Usage: hit NAME [damage]"); return; }
            float damage = a.TryParameterFloat(2, out var d) ? d : 20f;
            var targets = Object.FindObjectsOfType<MonoBehaviour>().OfType<IDestructible>().Cast<MonoBehaviour>()
                .Where(m => m && m.gameObject != p.gameObject).ToList();
            var named = targets.Where(m => string.Equals(ZNetScene.PrefabName(m.gameObject.name), a[1], StringComparison.OrdinalIgnoreCase)).ToList();
            if (named.Count == 0) named = targets.Where(m => m.gameObject.name.IndexOf(a[1], StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            var target = named.OrderBy(m => Vector3.Distance(m.transform.position, p.transform.position)).FirstOrDefault();
            if (!target) { a.Context.AddString("Nothing named " + a[1] + " to hit"); return; }
            var hit = new HitData();
            hit.m_damage.m_blunt = damage;
            hit.m_point = target.transform.position + Vector3.up;
            hit.m_dir = (target.transform.position - p.transform.position).normalized;
            hit.SetAttacker(p);
            var type = typeof(HitData).GetField("m_hitType");
            if (type != null && type.FieldType.IsEnum && Enum.IsDefined(type.FieldType, "PlayerHit")) type.SetValue(hit, Enum.Parse(type.FieldType, "PlayerHit"));
            a.Context.AddString("HIT " + ZNetScene.PrefabName(target.gameObject.name) + " damage=" + damage.ToString(CultureInfo.InvariantCulture) + " at " + V(target.transform.position));
            ((IDestructible)target).Damage(hit);
        });
    }
}
