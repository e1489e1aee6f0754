// Stand-in for the game's environment, music and screen parts (EnvMan, MusicMan, Hud, MessageHud, Chat).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>
/// EnvMan picks a weighted environment for the local player's biome once per environment period and
/// again on a biome change, unless m_forceEnv names one. The pick is seeded by the period and the
/// biome, so the same pair always gives the same result. On a biome change, and every 30 seconds
/// after, EnvMan asks MusicMan for the biome's day or night music. MusicMan registers only tracks
/// whose first clip is set, and a triggered track takes precedence over the ambient one for
/// m_triggerSeconds. Hud fades its loading screen in while there is no player and out once there is
/// one, and Hud, MessageHud and Chat print shown texts to the console.
/// </summary>
public class EnvSetup { public string m_name = ""; public bool m_default, m_isWet; public float m_fogDensity = 0.01f; }
public class EnvEntry { public string m_environment = ""; public float m_weight = 1f; public EnvSetup m_env; }
public class BiomeEnvSetup
{
    public string m_name = ""; public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new();
    public string m_musicDay = "", m_musicNight = "";
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<BiomeEnvSetup> m_biomes = new();
    public List<EnvSetup> m_environments = new();
    public long m_dayLengthSec = 1800;
    public long m_environmentDuration = 600;
    public long m_environmentPeriod = -1;
    public float m_ambientMusicTimer;
    public Heightmap.Biome m_currentBiome, m_musicBiome;
    public EnvSetup m_currentEnv;
    public string m_forceEnv = "";
    public void Awake() { instance = this; WorldContent.SetupEnvironments(this); }
    public static double WorldSeconds() => ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0.0;
    public float GetDayFraction() => (float)(WorldSeconds() % m_dayLengthSec / m_dayLengthSec);
    public static bool IsNight() { if (!instance) return false; float f = instance.GetDayFraction(); return f < 0.25f || f > 0.75f; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public BiomeEnvSetup GetBiomeEnvSetup(Heightmap.Biome biome) => m_biomes.FirstOrDefault(b => b.m_biome == biome);
    public EnvSetup GetEnv(string name) => m_environments.FirstOrDefault(e => e.m_name == name);
    // Picks the weather for the biome under the player each period, and the biome's music now and then.
    public void Update()
    {
        var player = Player.m_localPlayer; if (!player || WorldGenerator.instance == null) return;
        var biome = WorldGenerator.instance.GetBiome(player.transform.position);
        long period = (long)(WorldSeconds() / m_environmentDuration);
        if (period != m_environmentPeriod || biome != m_currentBiome)
        {
            m_environmentPeriod = period; m_currentBiome = biome;
            var setup = GetBiomeEnvSetup(biome);
            EnvSetup env = m_forceEnv.Length > 0 ? GetEnv(m_forceEnv) : null;
            if (env == null && setup != null && setup.m_environments.Count > 0)
            {
                var rng = new System.Random(unchecked((int)period * 7919 + (int)biome));
                float total = setup.m_environments.Sum(e => e.m_weight), pick = (float)rng.NextDouble() * total;
                foreach (var e in setup.m_environments) { pick -= e.m_weight; if (pick <= 0f) { env = GetEnv(e.m_environment); break; } }
                env ??= GetEnv(setup.m_environments[0].m_environment);
            }
            if (env != m_currentEnv && env != null) Console.WriteLine("ENVIRONMENT " + env.m_name + " biome=" + biome);
            if (biome != m_musicBiome) { m_musicBiome = biome; m_ambientMusicTimer = 0f; }
            m_currentEnv = env;
        }
        m_ambientMusicTimer -= Time.deltaTime;
        if (m_ambientMusicTimer <= 0f)
        {
            m_ambientMusicTimer = 30f;
            var setup = GetBiomeEnvSetup(biome);
            if (setup != null && MusicMan.instance) MusicMan.instance.SetAmbientMusic(IsNight() ? setup.m_musicNight : setup.m_musicDay);
        }
    }
}

public class MusicMan : MonoBehaviour
{
    public class NamedMusic
    {
        public string m_name = ""; public AudioClip[] m_clips = new AudioClip[0];
        public float m_volume = 1f, m_fadeInTime = 3f; public bool m_alwaysFadeout, m_loop, m_resume, m_ambientMusic, m_enabled = true;
    }
    public static MusicMan instance;
    public List<NamedMusic> m_music = new();
    public Dictionary<int, NamedMusic> m_musicHashes = new();
    public NamedMusic m_currentMusic; public string m_triggered = "", m_ambient = "";
    public double m_triggerEnd; public float m_triggerSeconds = 60f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        if (m_music.Count == 0) WorldContent.SetupMusic(this);
        m_musicHashes.Clear();
        foreach (var m in m_music) if (m.m_clips != null && m.m_clips.Length > 0 && m.m_clips[0]) m_musicHashes[m.m_name.GetStableHashCode()] = m;
    }
    NamedMusic Find(string name) => string.IsNullOrEmpty(name) ? null : m_musicHashes.TryGetValue(name.GetStableHashCode(), out var m) && m.m_enabled ? m : null;
    public void TriggerMusic(string name)
    {
        if (Find(name) == null) return;
        m_triggered = name; m_triggerEnd = Time.time + m_triggerSeconds; Select();
    }
    public void SetAmbientMusic(string name) { m_ambient = name ?? ""; Select(); }
    public string GetCurrentMusic() => m_currentMusic?.m_name;
    public void Update() { if (m_triggered.Length > 0 && Time.time >= m_triggerEnd) { m_triggered = ""; Select(); } }
    void Select()
    {
        var next = Find(m_triggered) ?? Find(m_ambient);
        if (next == m_currentMusic) return;
        m_currentMusic = next;
        if (next != null) Console.WriteLine("MUSIC " + next.m_name);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public CanvasGroup m_loadingScreen;
    public GameObject m_loadingProgress, m_sleepingProgress, m_teleportingProgress;
    public float m_shownAlpha = -1f;
    public readonly Dictionary<TMP_Text, string> m_shownTexts = new();
    public void Awake()
    {
        instance = this;
        var screen = new GameObject("LoadingScreen"); screen.transform.SetParent(transform, false);
        m_loadingScreen = screen.AddComponent<CanvasGroup>(); m_loadingScreen.alpha = 0f; m_shownAlpha = 0f;
        m_loadingProgress = Child(screen, "LoadingProgress"); m_sleepingProgress = Child(screen, "SleepingProgress"); m_teleportingProgress = Child(screen, "TeleportingProgress");
    }
    static GameObject Child(GameObject parent, string name) { var g = new GameObject(name); g.transform.SetParent(parent.transform, false); g.SetActive(false); return g; }
    public void Update() => UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime);
    // The screen is black while there is no player and fades out once there is one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBlackScreen(Player player, float dt)
    {
        if (!m_loadingScreen) return;
        float target = player ? 0f : 1f;
        m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, target, dt * 2f);
        m_loadingScreen.gameObject.SetActive(m_loadingScreen.alpha > 0f);
    }
    public void LateUpdate()
    {
        if (!m_loadingScreen) return;
        float a = Mathf.RoundToInt(m_loadingScreen.alpha * 10f) / 10f;
        if (a != m_shownAlpha) { m_shownAlpha = a; Console.WriteLine("LOADING_SCREEN alpha=" + a.ToString("0.0", CultureInfo.InvariantCulture)); }
        if (m_loadingScreen.alpha > 0f && m_loadingScreen.gameObject.activeInHierarchy)
            foreach (var t in m_loadingScreen.GetComponentsInChildren<TMP_Text>()) MessageHud.Show(m_shownTexts, t);
    }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public TMP_Text m_messageCenterText;
    public readonly Dictionary<TMP_Text, string> m_shownTexts = new();
    public void Awake()
    {
        instance = this;
        var g = new GameObject("MessageCenter"); g.transform.SetParent(transform, false);
        m_messageCenterText = g.AddComponent<TextMeshProUGUI>(); m_messageCenterText.text = "";
    }
    public void LateUpdate() { if (m_messageCenterText && m_messageCenterText.gameObject.activeInHierarchy) Show(m_shownTexts, m_messageCenterText); }
    // A text on screen is printed once each time it changes to something visible.
    public static void Show(Dictionary<TMP_Text, string> shown, TMP_Text t)
    {
        if (!t) return;
        var text = t.text ?? "";
        if (shown.TryGetValue(t, out var last) && last == text) return;
        shown[t] = text;
        if (text.Length > 0 && t.alpha > 0f) Console.WriteLine("MESSAGE " + text);
        else if (text.Length > 0) shown.Remove(t);
    }
}

public class Chat : MonoBehaviour
{
    public class NpcText { public GameObject m_talker; public string m_topic, m_text; public double m_endTime; public float m_cullDistance; }
    public static Chat instance;
    public readonly List<NpcText> m_npcTexts = new();
    public void Awake() { instance = this; }
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        m_npcTexts.RemoveAll(t => t.m_talker == talker);
        m_npcTexts.Add(new NpcText { m_talker = talker, m_topic = topic, m_text = text, m_endTime = Time.time + ttl, m_cullDistance = cullDistance });
        Console.WriteLine(topic + ": " + text);
    }
    public int CurrentNpcTexts() { Prune(); return m_npcTexts.Count; }
    void Prune() => m_npcTexts.RemoveAll(t => !t.m_talker || Time.time >= t.m_endTime);
    public void Update() => Prune();
}
