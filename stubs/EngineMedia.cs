// 引擎替身（UnityEngine / UnityEngine.Rendering / UnityEngine.Networking）：渲染器、网格、材质、贴图、精灵、
// 声音和本地文件请求。不画任何东西；PNG 由 StbImageSharp 真解码，OGG/MP3 由 NVorbis/NLayer 真解码，WAV 自己解。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public class Renderer : Component
    {
        private bool on = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public int sortingOrder;

        public bool enabled
        {
            get => on;
            [MethodImpl(MethodImplOptions.NoInlining)] set => on = value;
        }

        /// <summary>
        /// Unlike Unity, reading material gives the same object as sharedMaterial. Unity would hand
        /// back a per-renderer copy, so a change made through either one is seen by every renderer
        /// sharing that material.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }

        /// <summary>有网格时按网格算，否则是物体缩放大小的方盒。</summary>
        public virtual Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                Vector3 s = transform.lossyScale;
                if (m == null) return new Bounds(transform.position, Vector3.Abs(s));
                Bounds b = m.bounds;
                // Only lossyScale is applied to the mesh size, so a rotated object gets an
                // unrotated box. Unity instead returns the world-space axis-aligned box that
                // encloses the rotated mesh bounds.
                return new Bounds(transform.TransformPoint(b.center), Vector3.Abs(Vector3.Scale(s, b.size)));
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];
        public bool useWorldSpace = true, loop;
        public Color startColor = Color.white, endColor = Color.white;
        public float startWidth = 1f, endWidth = 1f;

        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) { points[index] = position; }
    }

    public class TrailRenderer : Renderer
    {
        public float time = 5f, minVertexDistance = 0.1f, startWidth = 1f, endWidth = 1f;
        public bool autodestruct;
        public Gradient colorGradient = new Gradient();
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public IndexFormat indexFormat = IndexFormat.UInt16;
        public Bounds bounds;

        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
        /// <summary>
        /// UVs are stored only for channel 0; calls for other channels are dropped, while Unity
        /// keeps uv2 and the higher channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) uv = v.ToArray(); }
        /// <summary>
        /// The submesh argument is ignored, and the single triangle list is replaced. Bounds are
        /// never recalculated here, while Unity's SetTriangles recalculates them by default, so
        /// RecalculateBounds must be called, as Quad does.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) { triangles = t.ToArray(); }

        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                Vector3 f = Vector3.Cross(b - a, c - a);
                n[triangles[i]] += f; n[triangles[i + 1]] += f; n[triangles[i + 2]] += f;
            }
            normals = n.Select(x => x.normalized).ToArray();
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (var v in vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        internal static Mesh Quad()
        {
            var m = new Mesh { name = "Quad" };
            m.SetVertices(new List<Vector3> { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) });
            m.SetTriangles(new List<int> { 0, 3, 1, 3, 0, 2 }, 0);
            m.RecalculateBounds();
            return m;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, string[]> builtIn = new Dictionary<string, string[]>
        {
            { "Standard", new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic" } },
            { "Unlit/Texture", new[] { "_MainTex" } },
            { "Unlit/Transparent", new[] { "_MainTex" } },
            { "Sprites/Default", new[] { "_Color", "_MainTex" } },
            { "Particles/Standard Unlit", new[] { "_Color", "_MainTex" } },
        };
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal string[] properties;

        public static Shader Find(string name)
        {
            // Only the five names in builtIn resolve; every other shader name returns null,
            // including ones Unity would find.
            if (!builtIn.TryGetValue(name, out var props)) return null;
            if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader { name = name, properties = props };
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public Shader shader;
        public Color color = Color.white;
        public Texture mainTexture;

        public Material(Shader shader) { this.shader = shader; }
        public bool HasProperty(string name) => shader != null && shader.properties.Contains(name);
        public void SetFloat(string name, float value) { floats[name] = value; }
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        internal Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true)
        {
            // The texture format and mipChain arguments are ignored, and pixels are always kept as
            // Color32.
            Resize(width, height);
        }

        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
        /// <summary>
        /// A colours array of the wrong length is copied up to the shorter length instead of being
        /// rejected as Unity does.
        /// </summary>
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        /// <summary>
        /// Apply does nothing here; Unity uploads the pixels to the GPU at this point.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            tex.Resize(img.Width, img.Height);
            // PNG 从上往下存，Unity 的贴图从下往上
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    tex.pixels[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            // The pivot, pixelsPerUnit, extrude and meshType arguments are dropped, so only the
            // texture and rect are kept.
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    // ---------------- 声音 ----------------
    public class AudioClip : Object
    {
        private float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] d, int offsetSamples)
        {
            Array.Copy(d, 0, data, offsetSamples * channels, Math.Min(d.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    /// <summary>没有声卡：按不受缩放的时间算播放到哪。</summary>
    public class AudioSource : Behaviour
    {
        private bool playing;
        private float started;
        public AudioClip clip;
        public bool loop, playOnAwake = true, ignoreListenerPause;
        public float volume = 1f, spatialBlend;

        public float time
        {
            // The clock keeps running past the clip length even when loop is set, whereas Unity
            // wraps time back within the clip.
            get => playing ? Time.unscaledTime - started : 0f;
            set => started = Time.unscaledTime - value;
        }

        public bool isPlaying => playing && clip != null && (loop || Time.unscaledTime - started < clip.length);
        public void Play() { playing = clip != null; started = Time.unscaledTime; }
        public void Stop() { playing = false; }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal AudioClip clip;
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.clip;
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() { isDone = true; }
    }

    public class UnityWebRequest : IDisposable
    {
        private readonly AudioType type;
        public string url { get; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandlerAudioClip();
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public string error { get; private set; }

        internal UnityWebRequest(string url, AudioType type) { this.url = url; this.type = type; }

        /// <summary>只认 file:/// 网址；文件在这一步读完并解码，下一帧协程继续。</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = url.StartsWith("file:///") ? Uri.UnescapeDataString(url.Substring(8)) : null;
            if (path != null && !File.Exists(path) && File.Exists("/" + path)) path = "/" + path;
            if (path == null || !File.Exists(path))
            {
                isNetworkError = true;
                error = "Cannot connect to destination host";
                return new UnityWebRequestAsyncOperation();
            }
            try
            {
                using (var s = File.OpenRead(path)) downloadHandler.clip = Decode(s, type, Path.GetFileNameWithoutExtension(path));
            }
            catch (Exception e) { error = "Error: Cannot create FMOD::Sound instance for resource " + url + ", (" + e.Message + ")"; }
            return new UnityWebRequestAsyncOperation();
        }

        private static AudioClip Decode(Stream s, AudioType type, string name)
        {
            float[] data; int channels, rate;
            switch (type)
            {
                case AudioType.OGGVORBIS:
                    using (var r = new NVorbis.VorbisReader(s, false))
                    {
                        channels = r.Channels; rate = r.SampleRate;
                        data = ReadAll((buf, n) => r.ReadSamples(buf, 0, n));
                    }
                    break;
                case AudioType.MPEG:
                    var mp3 = new NLayer.MpegFile(s);
                    channels = mp3.Channels; rate = mp3.SampleRate;
                    data = ReadAll((buf, n) => mp3.ReadSamples(buf, 0, n));
                    break;
                case AudioType.WAV:
                    data = Wav(s, out channels, out rate);
                    break;
                default: throw new NotSupportedException(type.ToString());
            }
            if (data.Length == 0) throw new InvalidDataException("没有采样");
            var clip = AudioClip.Create(name, data.Length / channels, channels, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static float[] ReadAll(Func<float[], int, int> read)
        {
            var all = new List<float>();
            var buf = new float[4096];
            int n;
            while ((n = read(buf, buf.Length)) > 0) all.AddRange(buf.Take(n));
            return all.ToArray();
        }

        private static float[] Wav(Stream s, out int channels, out int rate)
        {
            var r = new BinaryReader(s);
            if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("不是 RIFF");
            r.ReadInt32();
            if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException("不是 WAVE");
            channels = 0; rate = 0; int bits = 0;
            while (s.Position + 8 <= s.Length)
            {
                string id = new string(r.ReadChars(4));
                int size = r.ReadInt32();
                if (id == "fmt ")
                {
                    r.ReadInt16(); channels = r.ReadInt16(); rate = r.ReadInt32();
                    r.ReadInt32(); r.ReadInt16(); bits = r.ReadInt16();
                    s.Position += size - 16;
                }
                else if (id == "data")
                {
                    if (bits != 16 || channels <= 0) throw new NotSupportedException("只支持 16-bit PCM");
                    var d = new float[size / 2];
                    for (int i = 0; i < d.Length; i++) d[i] = r.ReadInt16() / 32768f;
                    return d;
                }
                else s.Position += size;
            }
            throw new InvalidDataException("没有 data 块");
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }
}
