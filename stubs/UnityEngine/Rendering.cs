// Stand-in for the game engine's rendering, audio, animation and UI components, kept as plain data.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class Mesh : Object { }
public class Shader : Object
{
    static readonly Dictionary<string, Shader> s_all = new();
    /// <summary>
    /// Any non-empty name creates and caches a new Shader, where Unity returns null for an unknown
    /// name.
    /// </summary>
    public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : s_all.TryGetValue(name, out var s) ? s : s_all[name] = new Shader { m_name = name };
}
public class Texture : Object
{
    public int width { get; set; }
    public int height { get; set; }
}
public class Texture2D : Texture
{
    public byte[] m_data;
    public Texture2D(int width, int height) { this.width = width; this.height = height; }
    // Keeps the bytes; the size comes from a PNG header when there is one.
    public bool LoadImage(byte[] data)
    {
        if (data == null || data.Length == 0) return false;
        // Any non-empty bytes count as loaded, so data that is no image still returns true, unlike
        // Unity, which returns false.
        m_data = data;
        bool png = data.Length >= 24 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G';
        width = png ? data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19] : Math.Max(width, 1);
        height = png ? data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23] : Math.Max(height, 1);
        return true;
    }
}
public class Material : Object
{
    internal Dictionary<string, object> m_props = new() { ["_MainTex"] = null };
    public Shader shader { get; set; }
    public Material(Shader shader) { this.shader = shader; m_name = shader ? shader.name : ""; }
    public Material(Material source) { shader = source.shader; m_name = source.m_name; m_props = new(source.m_props); }
    internal override Object Copy() => new Material(this);
    public bool HasProperty(string name) => m_props.ContainsKey(name);
    public Texture GetTexture(string name) => m_props.TryGetValue(name, out var v) ? v as Texture : null;
    public void SetTexture(string name, Texture value) => m_props[name] = value;
    public Color GetColor(string name) => m_props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
    public void SetColor(string name, Color value) => m_props[name] = value;
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
}

public class Renderer : Component
{
    internal bool m_rendererEnabled = true;
    public bool enabled { get => m_rendererEnabled; set => m_rendererEnabled = value; }
    public Vector3 boundsSize = Vector3.one;
    public Material[] sharedMaterials { get; set; } = new Material[0];
    public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
    public Bounds bounds { get { var s = Vector3.Scale(transform.lossyScale, boundsSize); return new Bounds(transform.position, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
}
public class MeshRenderer : Renderer { }
public class SkinnedMeshRenderer : Renderer { public Transform[] bones { get; set; } = new Transform[0]; }
public class MeshFilter : Component { }

public class AudioClip : Object
{
    public int samples, channels, frequency;
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { m_name = name, samples = lengthSamples, channels = channels, frequency = frequency };
}
public class AudioSource : Behaviour { public void Stop() { } }

public enum AnimatorControllerParameterType { Trigger = 9 }
public class AnimatorControllerParameter { public string name = ""; public AnimatorControllerParameterType type; }
public struct AnimatorStateInfo
{
    public string m_state;
    public float normalizedTime;
    /// <summary>
    /// Only an exact name matches; Unity also accepts the layer-qualified path such as "Base
    /// Layer.Idle".
    /// </summary>
    public bool IsName(string name) => m_state != null && m_state == name;
}
public class Animator : Behaviour
{
    public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
    public List<string> layers = new() { "Base Layer" };
    public float speed { get; set; } = 1f;
    internal Dictionary<string, object> m_values = new();
    internal Dictionary<int, (string state, float at)> m_states = new();
    public void SetTrigger(string name) => m_values[name] = true;
    public void ResetTrigger(string name) => m_values[name] = false;
    public void Play(string stateName, int layer = -1, float normalizedTime = 0f) => m_states[Math.Max(layer, 0)] = (stateName, Time.time - (float.IsInfinity(normalizedTime) ? 0f : normalizedTime));
    /// <summary>
    /// normalizedTime here is the seconds since Play times speed, not Unity's fraction of the clip
    /// length.
    /// </summary>
    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => m_states.TryGetValue(layerIndex, out var s) ? new AnimatorStateInfo { m_state = s.state, normalizedTime = (Time.time - s.at) * speed } : default;
    public int GetLayerIndex(string layerName) => layers.IndexOf(layerName);
}

public class CanvasGroup : Behaviour
{
    internal float m_alpha = 1f;
    public float alpha { get => m_alpha; set => m_alpha = Mathf.Clamp01(value); }
}
public class CanvasRenderer : Component
{
    internal float m_alpha = 1f;
    public void SetAlpha(float alpha) => m_alpha = alpha;
}
