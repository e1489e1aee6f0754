// Stand-in for the game engine's text and UI widgets (TMPro text, UnityEngine.UI placeholders), scenes and graphics device kinds.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        internal string m_text = "";
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public void SetText(string value) => text = value;
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }
    public class Image : Graphic
    {
        public float fillAmount { get; set; } = 1f;
    }
    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int handle;
        public Scene(int handle) { this.handle = handle; }
        public bool IsValid() => handle != 0;
    }
}
