/*
 * Checks that RuntimeNavMesh2D bakes around fences, batches rebuilds when fences break or return,
 * and that ZombieFactory spawns on the baked mesh. Field builds a ground box and three fences on
 * an obstacle layer linked to the navigation. The tests step frames and read bake state, agent
 * path status and spawn results.
 */
using System.Linq;
using DefaultNamespace;
using DefaultNamespace.Global;
using NavMeshPlus.Components;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Zombie;

namespace Tests
{
    public class NavigationTests
    {
        /// <summary>
        /// Fences and walls go on layer 8, which the navigation treats as obstacles. The factory
        /// tests use layer 9 for their own obstacle mask.
        /// </summary>
        private const int ObstacleLayer = 8;

        // Ground from x -12 to 6, a line of three fences at x 0 closing it from top to bottom.
        private static RuntimeNavMesh2D Field(out Fence[] fences)
        {
            Play.Square("Ground", new Vector2(-3f, 0f), new Vector2(18f, 4f)).AddComponent<BoxCollider2D>();
            // Each fence is 1.6 tall, so the fences at y -1.7, 0 and 1.7 overlap and cover y -2.5
            // to 2.5, past the ground's y -2 to 2.
            fences = new[] { -1.7f, 0f, 1.7f }.Select(y => Play.Fence(new Vector2(0f, y))).ToArray();
            var navigation = new GameObject("Navigation").AddComponent<RuntimeNavMesh2D>();
            Engine.SetSerialized(navigation, "obstacleLayers", (LayerMask)(1 << ObstacleLayer));
            foreach (Fence fence in fences)
            {
                fence.gameObject.layer = ObstacleLayer;
                fence.SetNavigation(navigation);
            }
            return navigation;
        }

        /// <summary>
        /// Only the path status is returned; the bool from CalculatePath is not used here.
        /// </summary>
        private static NavMeshPathStatus PathStatus(NavMeshAgent agent, Vector2 target)
        {
            var path = new NavMeshPath();
            agent.CalculatePath(target, path);
            return path.status;
        }

        [Fact]
        public void BakesOnTheSecondFrameAndBatchesRebuildsAfterBreaks()
        {
            Engine.StartPlaySession();
            RuntimeNavMesh2D navigation = Field(out Fence[] fences);
            NavMeshAgent agent = Play.Square("Agent", new Vector2(-3f, 0f), Vector2.one).AddComponent<NavMeshAgent>();

            GameObject wall = Play.Square("Wall", new Vector2(-8f, 0f), new Vector2(0.3f, 1f));
            wall.layer = ObstacleLayer;
            wall.AddComponent<BoxCollider2D>();
            Engine.Frame();
            // After one frame, an obstacle-layer collider gets a NavMeshModifier overriding its
            // area to 1, the not-walkable area index.
            Assert.True(wall.GetComponent<NavMeshModifier>() is { overrideArea: true, area: 1 });
            // No mesh exists after the first frame; it is baked on the second.
            Assert.Null(navigation.Surface.navMeshData);
            Engine.Frame();
            Assert.NotNull(navigation.Surface.navMeshData);
            Assert.False(navigation.IsUpdating);
            // With all fences standing, the point at x 3 can only be reached partly.
            Assert.Equal(NavMeshPathStatus.PathPartial, PathStatus(agent, new Vector2(3f, 0f)));

            // Two breaks in the same frame start one update. It is still running after one frame
            // with the old path, and done after the second with a complete path ending at (3, 0).
            fences[1].ApplyDamage(30, null);
            fences[2].ApplyDamage(30, null);
            Assert.True(navigation.IsUpdating);
            Engine.Frame();
            Assert.True(navigation.IsUpdating);
            Assert.Equal(NavMeshPathStatus.PathPartial, PathStatus(agent, new Vector2(3f, 0f)));
            Engine.Frame();
            Assert.False(navigation.IsUpdating);
            var path = new NavMeshPath();
            Assert.True(agent.CalculatePath(new Vector2(3f, 0f), path));
            Assert.Equal(NavMeshPathStatus.PathComplete, path.status);
            Assert.Equal(new Vector3(3f, 0f), path.corners.Last());

            // Initialize(30) brings both fences back and starts another update. Two frames later
            // the path is partial again.
            fences[1].Initialize(30);
            fences[2].Initialize(30);
            Assert.True(navigation.IsUpdating);
            Engine.Frame();
            Engine.Frame();
            Assert.Equal(NavMeshPathStatus.PathPartial, PathStatus(agent, new Vector2(3f, 0f)));
        }

        private static ZombieFactory Factory(Camera camera, out ZombieSO settings)
        {
            // The prefab starts inactive, and the factory is expected to return an active
            // instance.
            GameObject prefab = Play.Square("Zombie", Vector2.zero, new Vector2(0.6f, 0.6f), active: false);
            prefab.AddComponent<Zombie.Zombie>();
            var factory = new GameObject("Factory").AddComponent<ZombieFactory>();
            Engine.SetSerialized(factory, "ZombiePrefab", prefab.GetComponent<Zombie.Zombie>());
            Engine.SetSerialized(factory, "ZombieSO", settings = ScriptableObject.CreateInstance<ZombieSO>());
            Engine.SetSerialized(factory, "spawnCamera", camera);
            factory.ObstacleLayers = 1 << 9;
            return factory;
        }

        [Fact]
        public void FactorySpawnsOnTheMeshLeftOfTheViewAndInitializesZombies()
        {
            Engine.StartPlaySession();
            Field(out Fence[] fences);
            var camera = new GameObject("Camera").AddComponent<Camera>();
            camera.orthographic = true;
            camera.orthographicSize = 3f;
            camera.transform.position = new Vector3(0f, 0f, -10f);
            ZombieFactory factory = Factory(camera, out ZombieSO settings);
            Player player = Play.Player(new Vector2(4f, 0f));
            Engine.Frame();

            Transform point = new GameObject("Spawn").transform;
            point.position = new Vector3(-4f, 1f);
            Assert.True(factory.TryGetSpawnPosition(point, out Vector3 position));
            // An orthographic size of 3 gives a view half-width of 3 × 16/9 ≈ 5.33. A point at x
            // -4 is inside the view, so it moves 2 units past the left edge to about -7.33,
            // keeping y 1.
            Assert.Equal(new Vector3(-3f * 16f / 9f - 2f, 1f), position);
            // A point at x -9 is already outside the view and keeps its x. At y 3 it is off the
            // ground, so no position is found.
            point.position = new Vector3(-9f, 1f);
            Assert.True(factory.TryGetSpawnPosition(point, out position));
            Assert.Equal(-9f, position.x, 3);
            point.position = new Vector3(-9f, 3f);
            Assert.False(factory.TryGetSpawnPosition(point, out _));

            point.position = new Vector3(-9f, 1f);
            // The zombie takes the factory's obstacle layers, heads for a fence and starts at 10
            // health. Without a player, no zombie is spawned.
            Zombie.Zombie zombie = factory.SpawnZombie(point, fences.ToList(), player);
            Assert.True(zombie.gameObject.activeSelf);
            Assert.Equal(1 << 9, zombie.GetComponent<CharacterMotor2D>().ObstacleLayers.value);
            Assert.Equal(Zombie.Zombie.BehaviourState.MovingToFence, zombie.State);
            Assert.Equal(10, zombie.Model.Health);
            Assert.Null(factory.SpawnZombie(point, fences.ToList(), null));

            // Scattered spawns land within x -13.5 to -8.7 and y -2.5 to 2.5 around the point.
            for (int i = 0; i < 5; i++)
            {
                Vector2 scattered = factory.SpawnScatteredZombie(point, fences.ToList(), player).transform.position;
                Assert.InRange(scattered.x, -13.5f, -8.7f);
                Assert.InRange(scattered.y, -2.5f, 2.5f);
            }
            // A rock on layer 9 covering the area leaves no free place, so scattering gives null.
            GameObject rock = Play.Square("Rock", new Vector2(-9f, 0f), new Vector2(9f, 6f));
            rock.layer = 9;
            rock.AddComponent<BoxCollider2D>();
            Assert.Null(factory.SpawnScatteredZombie(point, fences.ToList(), player));
            // Without ZombieSO settings, no spawn position is found.
            Engine.SetSerialized(factory, "ZombieSO", null);
            Assert.False(factory.TryGetSpawnPosition(point, out _));
        }
    }
}
