// Stand-in for the engine's rendering, audio, resources and time: materials as property bags over a
// small shader registry, renderers, meshes, lights, audio sources and clips, Resources and Time.
// Nothing is drawn or played; values are kept so the mod's colour and visibility paths can be seen.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 90f;
        /// <summary>
        /// fixedDeltaTime defaults to 1/90 s here and can only be set from inside this assembly.
        /// Unity's default is 0.02 s, and scripts may assign it. time and frameCount also change
        /// only when this assembly sets them.
        /// </summary>
        public static float fixedDeltaTime { get; internal set; } = 1f / 90f;
        public static int frameCount { get; internal set; }
    }

    public static class Resources
    {
        // Every live object of the type, including inactive ones and assets (shaders, fonts, ...).
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => new Il2CppReferenceArray<T>(AllOf<T>().ToArray());

        internal static List<T> AllOf<T>() where T : Object
        {
            Shader.EnsureBuiltins();
            var res = new List<T>();
            foreach (var o in Object.Live.Values) if (o is T t) res.Add(t);
            return res;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> ByName = new Dictionary<string, Shader>();
        private static bool _builtins;
        internal readonly Dictionary<string, object> Defaults = new Dictionary<string, object>();

        private Shader(string name) { this.name = name; }

        public static Shader Find(string name)
        {
            EnsureBuiltins();
            return name != null && ByName.TryGetValue(name, out var s) && s ? s : null;
        }

        // Colour properties default to white (emission to black), the rest to 0.
        internal static Shader Register(string name, IEnumerable<string> properties)
        {
            var s = Find(name) ?? new Shader(name);
            ByName[name] = s;
            foreach (var p in properties)
            {
                bool color = p.Contains("Color");
                s.Defaults[p] = color ? (object)(p.Contains("Emiss") ? Color.black : Color.white) : 0f;
            }
            return s;
        }

        internal static void EnsureBuiltins()
        {
            if (_builtins) return;
            _builtins = true;
            string[] urp = { "_BaseColor", "_EmissionColor", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" };
            Register("Universal Render Pipeline/Lit", urp);
            Register("Universal Render Pipeline/Unlit", urp);
            Register("Universal Render Pipeline/Particles/Unlit", urp);
            Register("Unlit/Color", new[] { "_Color" });
            Register("Sprites/Default", new[] { "_Color" });
            Il2CppTMPro.TMP_Settings.EnsureDefaultFont();
        }
    }

    public class Material : Object
    {
        private Shader _shader;
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        private static Material _default;

        public Material(Shader shader) { _shader = shader; }

        public Material(Material source)
        {
            _shader = source._shader;
            name = source.name;
            foreach (var kv in source._props) _props[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
            foreach (var kv in source._tags) _tags[kv.Key] = kv.Value;
            renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        internal static Material Default => _default ??= new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };

        public Shader shader { get => _shader; set => _shader = value; }
        public int renderQueue { get; set; } = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public bool HasProperty(string n) => _shader != null && n != null && _shader.Defaults.ContainsKey(n);

        private object Get(string n) =>
            _props.TryGetValue(n, out var v) ? v : _shader != null && _shader.Defaults.TryGetValue(n, out var d) ? d : null;

        public Color GetColor(string n) => Get(n) is Color c ? c : default;
        public void SetColor(string n, Color c) { _props[n] = c; }
        public void SetFloat(string n, float v) { _props[n] = v; }

        private string MainColor => HasProperty("_BaseColor") ? "_BaseColor" : "_Color";
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }

        public void EnableKeyword(string k) { _keywords.Add(k); }
        public void SetOverrideTag(string tag, string value) { _tags[tag] = value; }
    }

    public class Mesh : Object
    {
        private static readonly Dictionary<PrimitiveType, Mesh> Primitives = new Dictionary<PrimitiveType, Mesh>();

        public Il2CppStructArray<Vector3> vertices { get; set; }
        public Il2CppStructArray<Vector3> normals { get; set; }
        public Il2CppStructArray<int> triangles { get; set; }
        public Il2CppStructArray<Color> colors { get; set; }
        public Il2CppStructArray<Vector2> uv { get; set; }
        public int vertexCount => vertices == null ? 0 : vertices.Length;
        /// <summary>
        /// Both recalculations do nothing here, so bounds are never worked out and normals stay as
        /// assigned. Unity computes both from the vertices and triangles.
        /// </summary>
        public void RecalculateBounds() { }
        public void RecalculateNormals() { }

        internal static Mesh Primitive(PrimitiveType t)
        {
            if (!Primitives.TryGetValue(t, out var m) || !m) Primitives[t] = m = new Mesh { name = t.ToString() };
            return m;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private readonly List<Material> _shared = new List<Material>();
        private readonly HashSet<IntPtr> _owned = new HashSet<IntPtr>();

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        // No cameras here: visible means drawn at all.
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => _shared.Count > 0 ? _shared[0] : null;
            set { if (_shared.Count == 0) _shared.Add(value); else _shared[0] = value; }
        }

        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => _shared.ToArray();
            set { _shared.Clear(); if (value != null) _shared.AddRange(value); }
        }

        // The renderer's own copy of slot i, made on first access; a material set here counts as its own.
        private Material Own(int i)
        {
            Material m = _shared[i];
            if (!m || _owned.Contains(m.Pointer)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            _owned.Add(copy.Pointer);
            return _shared[i] = copy;
        }

        public Material material
        {
            get => _shared.Count > 0 ? Own(0) : null;
            set { sharedMaterial = value; if (value) _owned.Add(value.Pointer); }
        }

        public Il2CppReferenceArray<Material> materials
        {
            get { for (int i = 0; i < _shared.Count; i++) Own(i); return _shared.ToArray(); }
            set { sharedMaterials = value; foreach (var m in _shared) if (m) _owned.Add(m.Pointer); }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                _data = new float[Math.Max(0, lengthSamples * channels)],
            };

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            if (data == null || _data == null) return false;
            for (int i = 0; i < data.Length && offsetSamples * channels + i < _data.Length; i++) _data[offsetSamples * channels + i] = data[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private bool _playing;
        private float _startTime, _offset;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        // Playback position in seconds (follows Time.time while playing).
        public float time
        {
            // Playback here never ends on its own: time keeps rising past the clip's length and
            // loop is ignored. Unity stops a non-looping source at the end of its clip and wraps a
            // looping one.
            get => _playing ? _offset + (Time.time - _startTime) * Math.Abs(pitch) : _offset;
            set { _offset = value; _startTime = Time.time; }
        }

        public void Play() { _playing = true; _startTime = Time.time; }
        public void Stop() { _playing = false; _offset = 0f; }
    }
}
