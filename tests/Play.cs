using System.Linq;
using UnityEngine;
using Xunit;

// The engine world is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class Play
    {
        public static Sprite Sprite() => UnityEngine.Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);

        /// <summary>A one-unit sprite scaled to the size, so its bounds are the box.</summary>
        public static GameObject Square(string name, Vector2 position, Vector2 size, bool active = true)
        {
            var go = new GameObject(name);
            go.SetActive(active);
            go.transform.position = position;
            go.transform.localScale = size;
            go.AddComponent<SpriteRenderer>().sprite = Sprite();
            return go;
        }

        public static int Sounds(string sound) => Engine.LogLines.Count(line => line == "Sound: " + sound);
    }
}
