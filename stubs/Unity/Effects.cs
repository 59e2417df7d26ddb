// Stand-in for Unity's particle systems, audio and immediate-mode GUI. Particles are counted, not
// simulated; audio sources play for their clip's length without making sound; GUI.Label writes
// its text to StandInHost.ScreenTexts, the stand-in's screen.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemRenderMode { Billboard, Mesh = 4 }
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }

    public sealed class ParticleSystem : Component
    {
        private bool _playOnAwake = true, _loop = true, _emissionEnabled = true, _sizeEnabled;
        private ParticleSystemSimulationSpace _space;
        private int _maxParticles = 1000;
        private MinMaxCurve _lifetime = 5f, _speed = 5f, _size = 1f, _gravity = 0f, _sizeOverLifetime = 1f;
        private MinMaxGradient _color;

        /// <summary>Particles emitted since the last Clear, up to maxParticles.</summary>
        public int particleCount { get; private set; }
        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public SizeOverLifetimeModule sizeOverLifetime => new(this);

        /// <summary>
        /// Only raises the count, capped at maxParticles. The emit parameters are ignored and
        /// particles never expire, so particleCount stays up until Clear. In Unity, particles die
        /// after their lifetime and the count falls again.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => particleCount = Math.Min(_maxParticles, particleCount + count);
        public void Clear() => particleCount = 0;

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public bool playOnAwake { get => _ps._playOnAwake; set => _ps._playOnAwake = value; }
            public bool loop { get => _ps._loop; set => _ps._loop = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps._space; set => _ps._space = value; }
            public int maxParticles { get => _ps._maxParticles; set => _ps._maxParticles = value; }
            public MinMaxCurve startLifetime { get => _ps._lifetime; set => _ps._lifetime = value; }
            public MinMaxCurve startSpeed { get => _ps._speed; set => _ps._speed = value; }
            public MinMaxCurve startSize { get => _ps._size; set => _ps._size = value; }
            public MinMaxGradient startColor { get => _ps._color; set => _ps._color = value; }
            public MinMaxCurve gravityModifier { get => _ps._gravity; set => _ps._gravity = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps._emissionEnabled; set => _ps._emissionEnabled = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps._sizeEnabled; set => _ps._sizeEnabled = value; }
            public MinMaxCurve size { get => _ps._sizeOverLifetime; set => _ps._sizeOverLifetime = value; }
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float min, float max) : this() { constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new(constant, constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public bool applyShapeToPosition { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
    }

    public sealed class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    /// <summary>Plays for the clip's length over pitch, or until stopped when looping.</summary>
    public sealed class AudioSource : Behaviour
    {
        private bool _started;
        private float _startTime;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        public bool isPlaying => _started && clip != null && (loop || (Time.time - _startTime) * Mathf.Abs(pitch) < clip.length);

        public void Play() { _started = true; _startTime = Time.time; }
        public void Stop() => _started = false;
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; } = new();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new() { normal = { textColor = Color.white } };
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>
        /// Records the text only; position and style are ignored and nothing is drawn, unlike
        /// Unity, which draws the label in the rectangle.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => StandInHost.ScreenTexts.Add(text);
        /// <summary>
        /// These two texture calls do nothing in this stub, unlike Unity, which draws the texture,
        /// or the given part of it, into the rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
    }

    public static class GUIUtility
    {
        /// <summary>Rotates the GUI matrix by angle degrees about a screen point.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            float c = Mathf.Cos(angle * Mathf.Deg2Rad), s = Mathf.Sin(angle * Mathf.Deg2Rad), px = pivotPoint.x, py = pivotPoint.y;
            GUI.matrix = Matrix4x4.Rows(c, -s, 0, px - c * px + s * py, s, c, 0, py - s * px - c * py, 0, 0, 1, 0, 0, 0, 0, 1) * GUI.matrix;
        }
    }
}
