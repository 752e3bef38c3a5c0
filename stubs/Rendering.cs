// Stand-in for the Unity engine's drawing, UI, particles, camera, audio and resources. Nothing is
// drawn: each component holds its state, sprite and renderer bounds are real, an orthographic
// camera maps the viewport to the world, a particle system ages its particles and removes its
// object with the Destroy stop action, the audio source writes each clip it plays to the log and
// Resources.Load reads the files copied beside the build. Not Unity: a plain replacement.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Where Unity would upload, render or emit, these classes store the values and stop. A
    /// texture's pixels, a material's shader and a gradient's keys are kept, but no member here
    /// ever reads them back.
    /// </summary>
    public class Texture2D : Object
    {
        private readonly Color[,] _pixels;

        public Texture2D(int width, int height) => _pixels = new Color[width, height];

        public void SetPixel(int x, int y, Color color) => _pixels[x, y] = color;
        /// <summary>
        /// Does nothing here, while Unity's Apply uploads the pixels set since the last call to the
        /// GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader carrying the given name, while Unity returns null for a name
        /// it cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        private readonly Shader _shader;
        public Material(Shader shader) => _shader = shader;
    }

    public class Sprite : Object
    {
        /// <summary>Local bounds: the rect in units around the pivot.</summary>
        public Bounds bounds { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            var size = new Vector2(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit);
            return new Sprite
            {
                bounds = new Bounds(new Vector3((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y), size)
            };
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public Material sharedMaterial { get; set; }
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }

        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return base.bounds;
                Vector3 scale = transform.lossyScale;
                scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                return new Bounds(transform.TransformPoint(sprite.bounds.center), Vector3.Scale(sprite.bounds.size, scale));
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Font : Object
    {
        public Material material { get; } = new(Shader.Find("GUI/Text Shader"));
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        /// <summary>
        /// Fixed at 16:9 until set, while Unity derives a camera's aspect from the screen or target
        /// it renders to.
        /// </summary>
        public float aspect { get; set; } = 16f / 9f;

        /// <summary>Orthographic only: x and y across the view, z as the distance from the camera.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 viewport)
        {
            // The camera's rotation is ignored and z is simply added to the camera's own z. This
            // matches Unity only for an unrotated camera looking along +z.
            Vector3 position = transform.position;
            return new Vector3(position.x + (viewport.x - 0.5f) * 2f * orthographicSize * aspect,
                position.y + (viewport.y - 0.5f) * 2f * orthographicSize, position.z + viewport.z);
        }
    }

    public class Gradient
    {
        private GradientColorKey[] _colorKeys = Array.Empty<GradientColorKey>();
        private GradientAlphaKey[] _alphaKeys = Array.Empty<GradientAlphaKey>();

        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas)
        {
            _colorKeys = colors;
            _alphaKeys = alphas;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }

    public class ParticleSystemRenderer : Renderer { }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public sealed class MainModule
        {
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public float duration { get; set; } = 5f;
            public float gravityModifier { get; set; }
            public ParticleSystemStopAction stopAction { get; set; }
        }

        public sealed class EmissionModule
        {
            /// <summary>
            /// Nothing reads this flag and no emission rate exists, so particles appear only
            /// through Emit, unlike Unity, which emits over time while the module is enabled.
            /// </summary>
            public bool enabled { get; set; } = true;
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public Gradient color { get; set; }
        }

        public struct EmitParams
        {
            public Vector3 position, velocity;
            public float startLifetime, startSize;
            public Color32 startColor;
        }

        [NonSerialized] private readonly List<float> _lifetimes = new();
        private float _time;

        public MainModule main { get; } = new();
        public EmissionModule emission { get; } = new();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new();
        private bool _playing;

        public void Play()
        {
            if (_playing) return;
            _playing = true;
            _time = 0f;
            Engine.Ticks.Add(Tick);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            // Only the lifetime of each particle is kept; the position, velocity, size and colour
            // that Unity would give it are dropped.
            for (int i = 0; i < count; i++) _lifetimes.Add(emitParams.startLifetime);
        }

        // Ages the particles; a system that is not looping stops once its duration and its
        // particles are over, then runs its stop action.
        private bool Tick(float deltaTime)
        {
            if (destroyed || !_playing) return false;
            if (!gameObject.activeInHierarchy) return true;
            _time += deltaTime;
            for (int i = _lifetimes.Count - 1; i >= 0; i--)
                if ((_lifetimes[i] -= deltaTime) <= 0f) _lifetimes.RemoveAt(i);
            if (main.loop || _time < main.duration || _lifetimes.Count > 0) return true;
            _playing = false;
            // The Callback stop action does nothing here, while Unity sends
            // OnParticleSystemStopped; gravityModifier and colorOverLifetime likewise have no
            // effect.
            if (main.stopAction == ParticleSystemStopAction.Destroy) Destroy(gameObject);
            else if (main.stopAction == ParticleSystemStopAction.Disable) gameObject.SetActive(false);
            return false;
        }
    }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public class AudioSource : Behaviour
    {
        private float _soundingUntil;

        public void PlayOneShot(AudioClip clip)
        {
            if (clip == null) return;
            Engine.Log("Sound: " + clip.name);
            _soundingUntil = Mathf.Max(_soundingUntil, Time.time + clip.length);
        }

        public void Stop()
        {
            if (Time.time < _soundingUntil) Engine.Log("Sound stopped");
            _soundingUntil = 0f;
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Loaded = new();

        /// <summary>Reads Resources/&lt;path&gt;.* beside the build: a font from any file, a clip from a WAV.</summary>
        public static T Load<T>(string path) where T : Object
        {
            string key = typeof(T).Name + "/" + path;
            if (Loaded.TryGetValue(key, out Object cached) && cached) return cached as T;
            string folder = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path) ?? "");
            string file = Directory.Exists(folder)
                ? Directory.GetFiles(folder, Path.GetFileName(path) + ".*").OrderBy(f => f).FirstOrDefault()
                : null;
            if (file == null) return null;
            // Types other than AudioClip and Font give null even when a matching file exists, and
            // a Font is created without reading its file.
            Object asset = typeof(T) == typeof(AudioClip) ? new AudioClip { length = WaveLength(file) }
                : typeof(T) == typeof(Font) ? new Font() : null;
            if (asset == null) return null;
            asset.name = Path.GetFileName(path);
            Loaded[key] = asset;
            return (T)asset;
        }

        // A WAV file's length: its data chunk's size over the header's bytes per second.
        private static float WaveLength(string file)
        {
            using var reader = new BinaryReader(File.OpenRead(file));
            reader.BaseStream.Position = 12;
            int bytesPerSecond = 0;
            while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
            {
                string chunk = new(reader.ReadChars(4));
                int size = reader.ReadInt32();
                long next = reader.BaseStream.Position + size;
                if (chunk == "fmt ")
                {
                    reader.BaseStream.Position += 8;
                    bytesPerSecond = reader.ReadInt32();
                }
                else if (chunk == "data")
                    return bytesPerSecond > 0 ? (float)size / bytesPerSecond : 0f;
                reader.BaseStream.Position = next;
            }
            return 0f;
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }
}
