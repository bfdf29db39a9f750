/*
 * Plain stand-in for the rest of Unity that the mod touches (CoreModule, ImageConversion, UI canvas,
 * IMGUI events, URP camera data): cameras and canvases with their layout, meshes, materials,
 * textures and renderers that only hold their data, and the static helpers. Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum StereoTargetEyeMask { None, Left, Right, Both }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum RenderTextureFormat { ARGB32 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum EventType { KeyDown = 4 }
    public enum KeyCode { None = 0, Backspace = 8, Return = 13, Escape = 27, Delete = 127, RightArrow = 275, LeftArrow = 276 }
    [Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, Normal = 8, Tangent = 16 }

    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        /// <summary>
        /// Time moves only when this is called, whereas Unity advances unscaledTime,
        /// unscaledDeltaTime and frameCount itself each frame.
        /// </summary>
        internal static void Advance(float delta)
        {
            unscaledDeltaTime = delta;
            unscaledTime += delta;
            frameCount++;
        }

        internal static void Reset() => unscaledTime = unscaledDeltaTime = frameCount = 0;
    }

    public static class Application
    {
        public static bool runInBackground { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub; Unity's Screen.width and Screen.height report the
        /// current window or display size.
        /// </summary>
        public const int width = 1920, height = 1080;
    }

    public static class LayerMask
    {
        // The project's layer names; the game stand-in fills them.
        internal static readonly Dictionary<string, int> Names = new();
        public static int NameToLayer(string layerName) => Names.TryGetValue(layerName, out int layer) ? layer : -1;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones included.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => new Il2CppReferenceArray<T>(Object.Live.OfType<T>().ToArray());
    }

    public static class RectTransformUtility
    {
        /// <summary>Overlay canvases (no camera) use world units as pixels; cameras here are orthographic.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (!cam) return worldPoint;
            var local = cam.transform.InverseTransformPoint(worldPoint);
            float height = cam.orthographicSize * 2, width = height * cam.aspect;
            return new((local.x / width + .5f) * cam.PixelWidth, (local.y / height + .5f) * cam.PixelHeight);
        }
    }

    public static class ImageConversion
    {
        /// <summary>Reads the size from a PNG's header; pixels are not decoded, since nothing is drawn.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            var bytes = data.ToArray();
            // Only PNG data is accepted here, so JPG data returns false, while Unity's LoadImage
            // also decodes JPG; markNonReadable is ignored here, whereas Unity drops the CPU copy
            // when it is true.
            if (bytes.Length < 24 || bytes[1] != 'P' || bytes[2] != 'N' || bytes[3] != 'G') return false;
            tex.width = bytes[16] << 24 | bytes[17] << 16 | bytes[18] << 8 | bytes[19];
            tex.height = bytes[20] << 24 | bytes[21] << 16 | bytes[22] << 8 | bytes[23];
            return true;
        }
    }

    public sealed class Event
    {
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        public StereoTargetEyeMask stereoTargetEye { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public bool orthographic { get; set; }
        public float nearClipPlane { get; set; }
        public float farClipPlane { get; set; }
        public int cullingMask { get; set; }
        public bool allowMSAA { get; set; }
        public bool useOcclusionCulling { get; set; }
        public bool allowHDR { get; set; }
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public float aspect { get; set; } = (float)Screen.width / Screen.height;
        public float orthographicSize { get; set; } = 5;
        internal int PixelWidth => targetTexture ? targetTexture.width : Screen.width;
        internal int PixelHeight => targetTexture ? targetTexture.height : Screen.height;
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100;
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }

        /// <summary>
        /// Lays out every root canvas: an overlay fills the screen one unit a pixel, a camera canvas
        /// fills its camera's view at planeDistance.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
            foreach (var canvas in Object.Live.OfType<Canvas>().ToList())
            {
                if (canvas.transform is not RectTransform rect || (canvas.transform.parent && canvas.transform.parent.GetComponentInParent<Canvas>(true))) continue;
                var cam = canvas.renderMode == RenderMode.ScreenSpaceCamera ? canvas.worldCamera : null;
                if (cam)
                {
                    rect.sizeDelta = new(cam.PixelWidth, cam.PixelHeight);
                    rect.localScale = Vector3.one * (cam.orthographicSize * 2 / cam.PixelHeight);
                    rect.SetPositionAndRotation(cam.transform.position + cam.transform.forward * canvas.planeDistance, cam.transform.rotation);
                }
                else if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                {
                    rect.sizeDelta = new(Screen.width, Screen.height);
                    rect.localScale = Vector3.one;
                    rect.SetPositionAndRotation(new(Screen.width / 2f, Screen.height / 2f, 0), Quaternion.identity);
                }
            }
        }
    }

    public sealed class Shader : Object
    {
        internal Shader(string name) => this.name = name;
        /// <summary>Finds a loaded shader by name; the game stand-in loads them.</summary>
        public static Shader Find(string name) => Live.OfType<Shader>().FirstOrDefault(s => s.name == name);
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, object> Properties = new();
        internal readonly HashSet<string> Keywords = new();
        public Material(Shader shader) => this.shader = shader;

        public Material(Material source) : this(source.shader)
        {
            renderQueue = source.renderQueue;
            mainTexture = source.mainTexture;
            foreach (var pair in source.Properties) Properties[pair.Key] = pair.Value;
            Keywords.UnionWith(source.Keywords);
        }

        public Shader shader { get; }
        public int renderQueue { get; set; }
        public Texture mainTexture { get; set; }
        public void SetFloat(string name, float value) => Properties[name] = value;
        public void SetColor(string name, Color value) => Properties[name] = value;
        public void SetTexture(string name, Texture value) => Properties[name] = value;
        public void EnableKeyword(string keyword) => Keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> Properties = new();
        public void SetTexture(string name, Texture value) => Properties[name] = value;
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        /// <summary>
        /// Coordinates outside the texture are neither clamped nor repeated by wrapMode here, as
        /// Unity does; they index the flat array as y * width + x, so x equal to width writes the
        /// first pixel of the next row.
        /// </summary>
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        /// <summary>Nothing to upload; a non-readable texture drops its CPU copy.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) pixels = null;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public bool useMipMap { get; set; }
        public int antiAliasing { get; set; }
        internal bool Created { get; private set; }
        public bool Create() => Created = width > 0 && height > 0;
        public void Release() => Created = false;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] points = Array.Empty<Vector3>();
        public Il2CppStructArray<Vector3> vertices { get => points; set => points = value.ToArray(); }
        /// <summary>
        /// Stored as given in this stub, while Unity rejects, with an error, triangles whose
        /// indices reach past vertexCount.
        /// </summary>
        public Il2CppStructArray<int> triangles { get; set; }
        public Il2CppStructArray<Color> colors { get; set; }
        public Il2CppStructArray<Vector2> uv { get; set; }
        public int vertexCount => points.Length;
        public Bounds bounds { get; private set; }
        public void MarkDynamic() { }
        /// <summary>Normals only matter for lighting, which is not drawn.</summary>
        public void RecalculateNormals() { }

        public void RecalculateBounds()
        {
            if (points.Length == 0) { bounds = default; return; }
            var min = points[0];
            var max = points[0];
            foreach (var p in points)
            {
                min = new(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                max = new(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            }
            bounds = new() { min = min, max = max };
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public bool enabled { get; set; } = true;
        internal MaterialPropertyBlock PropertyBlock;
        public void SetPropertyBlock(MaterialPropertyBlock properties) => PropertyBlock = properties;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[2];
        public bool useWorldSpace { get; set; }
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { One = 1, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off, Front, Back }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; }
        public bool allowXRRendering { get; set; }
    }
}
