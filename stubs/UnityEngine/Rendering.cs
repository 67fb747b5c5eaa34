// Stand-in for the Unity engine and its uGUI package (not Unity itself): textures, materials,
// canvases and graphics. Nothing is drawn: a graphic's rebuild leaves its vertices in the
// VertexHelper that its CanvasRenderer keeps.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4) { name = "UnityWhite" };
    }

    public sealed class Shader : Object
    {
        internal Shader() { }
        /// <summary>
        /// Always true in this stub; Unity reports whether the shader can run on the current
        /// graphics hardware.
        /// </summary>
        public bool isSupported => true;
    }

    public sealed class Material : Object
    {
        /// <summary>
        /// The shader argument is ignored in this stub, whereas a Unity material renders with the
        /// shader it is given.
        /// </summary>
        public Material(Shader shader) { }
    }

    public sealed class Font : Object
    {
        internal Font() { }
    }

    public enum RenderMode { ScreenSpaceOverlay }

    [System.Flags]
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public bool vertexColorAlwaysGammaSpace { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        /// <summary>The vertices of the last rebuild (stand-in only: the engine keeps them natively).</summary>
        public UI.VertexHelper mesh { get; } = new UI.VertexHelper();
        public void Clear() { mesh.Clear(); }
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector2 uv0;
        public Vector2 uv1;
        public static UIVertex simpleVert => new UIVertex { color = new Color32(255, 255, 255, 255) };
    }
}

namespace UnityEngine.UI
{
    public sealed class VertexHelper
    {
        readonly List<UIVertex> vertices = new List<UIVertex>();
        readonly List<int> indices = new List<int>();

        public int currentVertCount => vertices.Count;
        public void Clear() { vertices.Clear(); indices.Clear(); }
        public void AddVert(UIVertex vertex) { vertices.Add(vertex); }
        public void AddTriangle(int first, int second, int third) { indices.Add(first); indices.Add(second); indices.Add(third); }
        public void PopulateUIVertex(ref UIVertex vertex, int index) { vertex = vertices[index]; }
    }

    public abstract class Graphic : MonoBehaviour
    {
        public virtual Texture mainTexture => Texture2D.whiteTexture;
        public virtual Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public RectTransform rectTransform => transform as RectTransform;

        public virtual void SetVerticesDirty() { Player.MarkDirty(this); }
        public virtual void SetMaterialDirty() { Player.MarkDirty(this); }
        /// <summary>
        /// The base only clears the helper in this stub; Unity's base Graphic fills it with a quad
        /// covering the rect in the graphic's colour.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
        internal void Rebuild() { OnPopulateMesh(canvasRenderer.mesh); }
    }

    public sealed class GraphicRaycaster : MonoBehaviour { }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Named only in a using of the sources.</summary>
    public static class SceneManager { }
}
