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
        /// <summary>
        /// The CanvasRenderer is added on first access, unlike TextMeshPro, where it exists from
        /// creation.
        /// </summary>
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
    }
    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11, Null, OpenGLCore, Direct3D12, Vulkan }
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
