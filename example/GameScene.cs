// The wave game's scene, built as the engine's scene load would build it: objects made
// inactive, serialized fields set, then everything activated at once. The art is blank
// one-unit sprites scaled to size.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DefaultNamespace;
using DefaultNamespace.Global;
using NavMeshPlus.Components;
using UnityEngine;
using Zombie;

namespace Example
{
    /// <summary>
    /// Everything is made under one inactive root and wired with Engine.SetSerialized, and only the
    /// final SetActive(true) wakes the scripts, so each one finds its fields already filled in
    /// Awake and OnEnable.
    /// </summary>
    public static class GameScene
    {
        /// <summary>
        /// Walls and fences go on this layer, and the navigation's obstacle mask is 1 &lt;&lt; 8,
        /// that is 256.
        /// </summary>
        public const int ObstacleLayer = 8;
        private static Sprite _blank;

        public static GameManager Load()
        {
            // This must come first, because Square gives every sprite-bearing object this one
            // shared sprite.
            _blank = Blank();
            var root = new GameObject("Game");
            root.SetActive(false);

            var camera = Square(root, "Camera", new Vector3(0f, 0f, -10f), Vector2.one, sprite: false).AddComponent<Camera>();
            camera.orthographic = true;
            // The ground reaches past the spawn points, which the factory moves left of the view.
            var ground = Square(root, "Ground", new Vector2(-2.5f, 0f), new Vector2(23f, 9f)).AddComponent<NavMeshModifier>();
            ground.gameObject.AddComponent<BoxCollider2D>();
            ground.overrideArea = true;
            // Each wall is 0.5 tall, so at y = ±4.75 it covers 4.5 to 5.0 and lies along the
            // ground's top or bottom edge, since the ground is 9 tall and reaches ±4.5, over the
            // same 23 units of width.
            foreach (float y in new[] { -4.75f, 4.75f })
                Square(root, "Wall", new Vector2(-2.5f, y), new Vector2(23f, 0.5f), ObstacleLayer).AddComponent<BoxCollider2D>();

            var navigation = Square(root, "Navigation", Vector2.zero, Vector2.one, sprite: false).AddComponent<RuntimeNavMesh2D>();
            Engine.SetSerialized(navigation, "obstacleLayers", (LayerMask)(1 << ObstacleLayer));
            var player = Square(root, "Player", new Vector2(4f, 0f), new Vector2(0.65f, 0.85f)).AddComponent<Player>();
            var fences = new List<Fence>();
            // The fences sit at x = 0 with centres at (i - 2) * 1.8, that is -3.6, -1.8, 0, 1.8
            // and 3.6. Being 1.8 tall, they meet end to end and fill -4.5 to 4.5, the ground's
            // full height, and the Fences list keeps them from bottom to top.
            for (int i = 0; i < 5; i++)
            {
                var fence = Square(root, "Fence " + (i + 1), new Vector2(0f, (i - 2) * 1.8f), new Vector2(0.3f, 1.8f), ObstacleLayer).AddComponent<FenceRepair>();
                Engine.SetSerialized(fence, "player", player);
                fences.Add(fence.GetComponent<Fence>());
            }
            // There are three points at x = -9, with y = -3, 0 and 3, kept as bare transforms with
            // no sprite.
            var spawnPoints = new[] { -3f, 0f, 3f }.Select(y => Square(root, "Spawn point", new Vector2(-9f, y), Vector2.one, sprite: false).transform).ToList();

            var factory = Square(root, "Zombie factory", Vector2.zero, Vector2.one, sprite: false).AddComponent<ZombieFactory>();
            Engine.SetSerialized(factory, "ZombiePrefab", ZombiePrefab(root));
            Engine.SetSerialized(factory, "ZombieSO", ScriptableObject.CreateInstance<ZombieSO>());
            Engine.SetSerialized(factory, "spawnCamera", camera);

            // The manager is wired last because it takes the player, spawn points, factory,
            // navigation and fences made above.
            var manager = Square(root, "Game manager", Vector2.zero, Vector2.one, sprite: false).AddComponent<GameManager>();
            Engine.SetSerialized(manager, "Player", player);
            Engine.SetSerialized(manager, "ZombieSpawnPoints", spawnPoints);
            Engine.SetSerialized(manager, "Factory", factory);
            Engine.SetSerialized(manager, "Navigation", navigation);
            Engine.SetSerialized(manager, "Fences", fences);
            root.SetActive(true);
            return manager;
        }

        /// <summary>
        /// The prefab lies under the root but is also made inactive itself, so activating the root
        /// leaves it inactive and its Zombie never wakes. Engine.Clone copies activeSelf, so each
        /// clone also starts inactive.
        /// </summary>
        private static Zombie.Zombie ZombiePrefab(GameObject root)
        {
            GameObject prefab = Square(root, "Zombie", Vector2.zero, new Vector2(0.6f, 0.6f));
            prefab.SetActive(false);
            var zombie = prefab.AddComponent<Zombie.Zombie>();
            Engine.SetSerialized(zombie, "zombieAnimator", AddAnimator(prefab));
            return zombie;
        }

        /// <summary>An animator with one style of blank strips: walk 8, attack 4, death 4 frames.</summary>
        public static ZombieAnimator AddAnimator(GameObject go)
        {
            var animator = go.AddComponent<ZombieAnimator>();
            // Style is a non-public type nested in ZombieAnimator, so it is reached by reflection;
            // if there is no such type, styleType is null and CreateInstance throws.
            Type styleType = typeof(ZombieAnimator).GetNestedType("Style", BindingFlags.NonPublic);
            object style = Activator.CreateInstance(styleType);
            foreach (var (strip, frames) in new[] { ("walk", 8), ("attack", 4), ("death", 4) })
                Engine.SetSerialized(style, strip, Enumerable.Range(0, frames).Select(_ => Blank()).ToArray());
            // The array has to be typed Style[], because an object[] would not match the field's
            // type and SetValue would throw.
            Array styles = Array.CreateInstance(styleType, 1);
            styles.SetValue(style, 0);
            // Squares made with sprite: false have no SpriteRenderer, so on such an object this
            // field would get null.
            Engine.SetSerialized(animator, "sprite", go.GetComponent<SpriteRenderer>());
            Engine.SetSerialized(animator, "styles", styles);
            return animator;
        }

        /// <summary>
        /// A 1×1 texture at 1 pixel per unit with a centred pivot is one world unit square, so an
        /// object's localScale equals its size in units.
        /// </summary>
        private static Sprite Blank() => Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);

        private static GameObject Square(GameObject root, string name, Vector3 position, Vector2 size, int layer = 0, bool sprite = true)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(root.transform);
            go.transform.position = position;
            go.transform.localScale = new Vector3(size.x, size.y, 1f);
            if (sprite) go.AddComponent<SpriteRenderer>().sprite = _blank;
            return go;
        }
    }
}
