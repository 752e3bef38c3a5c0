/*
 * Builds a playable zombie-and-fence demo entirely at runtime. Start creates a shared white
 * sprite, a material and one zombie config, then ResetDemo builds three lanes with fences, a
 * player and six zombies under a single parent object. Every actor is a tinted, scaled square from
 * Square, parented to _world, so destroying that object clears the scene for a rebuild. Each
 * zombie is given the shared config, the fence list and the player. OnGUI offers restart, spawn
 * and move-player buttons and tallies zombie states and fence health on every GUI call.
 */
using System.Collections.Generic;
using UnityEngine;
using Zombie;

namespace DefaultNamespace.Global
{
    public class ZombiePrototype : MonoBehaviour
    {
        /// <summary>
        /// ResetDemo rebuilds both lists. The fence list is handed to each zombie, so it must be
        /// filled before Spawn runs.
        /// </summary>
        private readonly List<Fence> _fences = new List<Fence>();
        private readonly List<Zombie.Zombie> _zombies = new List<Zombie.Zombie>();
        private GameObject _world;
        private RuntimeNavMesh2D _navigation;
        private Player _player;
        private ZombieSO _config;
        private Texture2D _texture;
        private Sprite _sprite;
        private Material _material;
        private int _spawnIndex;
        /// <summary>The fences' own layer, the one the motors collide with.</summary>
        private const int FenceLayer = 8;

        private void Start()
        {
            // One white pixel at 1 pixel per unit makes a one-unit sprite, so a square's
            // localScale is its size in world units and its colour comes from the tint alone.
            _texture = new Texture2D(1, 1);
            _texture.SetPixel(0, 0, Color.white);
            _texture.Apply();
            _sprite = Sprite.Create(_texture, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
            _material = new Material(Shader.Find("Sprites/Default"));
            _config = ScriptableObject.CreateInstance<ZombieSO>();
            // This single config instance is shared by every spawned zombie.
            _config.MaxHealth = _config.Health = 10;
            _config.Damage = 5;
            _config.Speed = 1.8f;
            _config.TimeBetweenAttacks = 0.65f;
            ResetDemo();
        }

        /// <summary>
        /// Requires _world to exist. Sorting order stacks ground (-10), lanes (-5), fences (0),
        /// zombies (1) and player (2).
        /// </summary>
        private GameObject Square(string label, Vector2 position, Vector2 size, Color color, int order = 0)
        {
            GameObject go = new GameObject(label);
            go.transform.SetParent(_world.transform);
            go.transform.position = position;
            go.transform.localScale = size;
            SpriteRenderer spriteRenderer = go.AddComponent<SpriteRenderer>();
            spriteRenderer.sprite = _sprite; spriteRenderer.sharedMaterial = _material; spriteRenderer.color = color; spriteRenderer.sortingOrder = order;
            return go;
        }

        private void ResetDemo()
        {
            // Destroy takes effect only at the end of the frame, so deactivating first hides the
            // old actors immediately. The old navigation object is a child of _world and goes with
            // them.
            if (_world != null) { _world.SetActive(false); Destroy(_world); }
            _world = new GameObject("Prototype actors");
            _world.transform.SetParent(transform);
            _navigation = new GameObject("Navigation").AddComponent<RuntimeNavMesh2D>();
            _navigation.transform.SetParent(_world.transform);
            _fences.Clear(); _zombies.Clear(); _spawnIndex = 0;
            Square("Ground", new Vector2(0, -0.2f), new Vector2(18, 7), new Color(0.12f, 0.18f, 0.19f), -10);
            for (int i = 0; i < 3; i++)
            {
                float offset = (i - 1) * 1.7f;
                Square("Lane", new Vector2(0, offset - 0.5f), new Vector2(17, 0.06f), new Color(0.3f, 0.38f, 0.35f), -5);
                Fence fence = Square("Fence " + (i + 1), new Vector2(0, offset), new Vector2(0.3f, 1.6f), new Color(0.74f, 0.48f, 0.24f)).AddComponent<Fence>();
                fence.Initialize(i == 1 ? 15 : 60); _fences.Add(fence);
                fence.gameObject.layer = FenceLayer; fence.SetNavigation(_navigation);
            }
            _player = Square("Player", new Vector2(6, 0), new Vector2(0.65f, 0.85f), new Color(0.2f, 0.7f, 1), 2).AddComponent<Player>();
            // 1 << 8 is a mask holding only the fence layer.
            _player.ConfigureObstacleLayers(1 << FenceLayer);
            for (int i = 0; i < 6; i++) Spawn();
        }

        private void Spawn()
        {
            // The row cycles by index mod 3 and x alternates between -5 and -6.2 by parity. For
            // example, index 4 gives row 0 and x -5. The first six spawns land on six distinct
            // spots, and later ones repeat them.
            float row = ((_spawnIndex % 3) - 1) * 1.7f;
            float x = -5f - (_spawnIndex % 2) * 1.2f;
            Zombie.Zombie zombie = Square("Zombie " + (++_spawnIndex), new Vector2(x, row), new Vector2(0.6f, 0.6f), new Color(0.42f, 0.83f, 0.35f), 1).AddComponent<Zombie.Zombie>();
            zombie.GetComponent<CharacterMotor2D>().ObstacleLayers = 1 << FenceLayer;
            zombie.Initialize(_config, _fences, _player); _zombies.Add(zombie);
        }

        private void OnGUI()
        {
            // Skips drawing until Start has created the config and the actors.
            if (_config == null) return;
            GUILayout.BeginArea(new Rect(18, 15, 620, 210), GUI.skin.box);
            GUILayout.Label("ПРОТОТИП: ЗОМБИ И ОГРАЖДЕНИЯ");
            GUILayout.Label("Зелёные: зомби   Синий: игрок   Оранжевые: ограждения");
            GUILayout.Label("Пробивший ограду идёт сразу. Остальные ждут 2 секунды и идут в пролом.");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Начать заново", GUILayout.Width(140))) ResetDemo();
            if (GUILayout.Button("Создать зомби", GUILayout.Width(140))) Spawn();
            // Flips the player between x 3 and x 7 and resets y to 0. Starting from 6, the first
            // press moves it to 3.
            if (GUILayout.Button("Переместить игрока", GUILayout.Width(160))) _player.transform.position = new Vector3(_player.transform.position.x > 5 ? 3 : 7, 0, 0);
            GUILayout.EndHorizontal();
            // Zombies in any state other than these three are not counted.
            int waiting = 0, attacking = 0, chasing = 0;
            foreach (Zombie.Zombie zombie in _zombies)
            {
                if (zombie.State == Zombie.Zombie.BehaviourState.Waiting) waiting++;
                if (zombie.State == Zombie.Zombie.BehaviourState.AttackingFence) attacking++;
                if (zombie.State == Zombie.Zombie.BehaviourState.ChasingPlayer) chasing++;
            }
            GUILayout.Label($"Атакуют: {attacking}   Ждут: {waiting}   Преследуют: {chasing}");
            for (int i = 0; i < _fences.Count; i++) GUILayout.Label($"Ограждение {i + 1}: " + (_fences[i].IsDestroyed ? "ПРОЛОМ" : _fences[i].Model.Health + " ОЗ"));
            GUILayout.EndArea();
        }

        private void OnDestroy()
        {
            // These assets were created in code, so they are destroyed here explicitly.
            if (_config != null) Destroy(_config);
            if (_sprite != null) Destroy(_sprite);
            if (_texture != null) Destroy(_texture);
            if (_material != null) Destroy(_material);
        }
    }
}
