/*
 * Shared helpers that build scene objects for the tests and count logged sounds. Square gives each
 * object a one-unit sprite scaled to the wanted size, and Fence and Player add their components on
 * top of such squares.
 */
using System.Linq;
using DefaultNamespace;
using UnityEngine;
using Xunit;

// The engine world is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class Play
    {
        /// <summary>
        /// A 1×1 texture at one pixel per unit with a centred pivot makes a one-unit sprite centred
        /// on the object's position.
        /// </summary>
        public static Sprite Sprite() => UnityEngine.Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);

        /// <summary>A one-unit sprite scaled to the size, so its bounds are the box.</summary>
        public static GameObject Square(string name, Vector2 position, Vector2 size, bool active = true)
        {
            var go = new GameObject(name);
            // Creating the object inactive delays its components' Awake until activation, so
            // callers can set serialized fields first.
            go.SetActive(active);
            go.transform.position = position;
            go.transform.localScale = size;
            go.AddComponent<SpriteRenderer>().sprite = Sprite();
            return go;
        }

        public static Fence Fence(Vector2 position, int health = 30)
        {
            Fence fence = Square("Fence", position, new Vector2(0.3f, 1.6f)).AddComponent<Fence>();
            fence.Initialize(health);
            return fence;
        }

        public static Player Player(Vector2 position)
        {
            Player player = Square("Player", position, new Vector2(0.65f, 0.85f)).AddComponent<Player>();
            // One frame lets the player's startup run before the test uses it.
            Engine.Frame();
            return player;
        }

        /// <summary>
        /// Counts exact "Sound: " lines only, so a name that is a prefix of another is not counted
        /// by mistake.
        /// </summary>
        public static int Sounds(string sound) => Engine.LogLines.Count(line => line == "Sound: " + sound);
    }
}
