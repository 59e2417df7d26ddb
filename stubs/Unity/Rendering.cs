// Stand-in for Unity's rendering types. Nothing is drawn: cameras project points for real,
// renderers, lights, materials, textures and particle systems keep what is set on them.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1 }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static float fogDensity { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; }
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
    }

    public sealed class Camera : Behaviour
    {
        public int cullingMask { get; set; } = -1;
        public float fieldOfView { get; set; } = 60f;

        /// <summary>Perspective projection: pixels from the bottom-left, z the depth in metres.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * p.z;
            float aspect = Screen.width / (float)Screen.height;
            return new Vector3((p.x / (halfHeight * aspect) * 0.5f + 0.5f) * Screen.width, (p.y / halfHeight * 0.5f + 0.5f) * Screen.height, p.z);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public sealed class Mesh : Object { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = [];
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public int positionCount { get => _positions.Length; set => System.Array.Resize(ref _positions, value); }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _loaded = [];
        /// <summary>
        /// This is always true, while Unity reports false for a shader the device cannot run.
        /// </summary>
        public bool isSupported => true;
        /// <summary>
        /// Any name yields a shader, created on the first request, while Unity's Shader.Find
        /// returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => _loaded.TryGetValue(name, out var s) ? s : _loaded[name] = new Shader { name = name };
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _properties = [];
        private readonly HashSet<string> _keywords = [];

        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        /// <summary>
        /// This is always true, while Unity checks whether the material's shader declares the
        /// property.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void SetTexture(string name, Texture value) => _properties[name] = value;
        public void SetColor(string name, Color value) => _properties[name] = value;
        public void SetFloat(string name, float value) => _properties[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private readonly int _width;
        private readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * _width + x] = color;
        public void SetPixels(Color[] colors) => colors.CopyTo(_pixels, 0);
        /// <summary>
        /// Nothing is uploaded and the pixels stay in the array, while Unity's Apply copies them to
        /// the GPU.
        /// </summary>
        public void Apply() { }
    }

    public sealed class Sprite : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }

    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;
    }

    public sealed class FloatParameter : VolumeParameter<float> { }
    public sealed class ColorParameter : VolumeParameter<Color> { }

    public abstract class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        private readonly List<VolumeComponent> _components = [];

        /// <summary>Adds an override; with overrides set, every parameter starts overridden.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            // A second component of the same type can be added here, while URP's VolumeProfile.Add
            // throws when that type is already present.
            var component = CreateInstance<T>();
            if (overrides)
                foreach (var field in typeof(T).GetFields())
                    field.FieldType.GetField("overrideState")?.SetValue(field.GetValue(component), true);
            _components.Add(component);
            return component;
        }
    }

    public sealed class Volume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
    }
}
