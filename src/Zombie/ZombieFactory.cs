/*
 * Spawns zombies from a prefab onto the NavMesh. TryGetSpawnPosition can push a spawn point left
 * past an orthographic camera's left edge plus padding. It then snaps the point to the NavMesh
 * within 0.3 units, using the prefab agent's type and area mask. SpawnZombie uses that position
 * directly, while SpawnScatteredZombie tries up to 12 random offsets around it, rejecting any that
 * are off the NavMesh or near obstacles. SpawnAt instantiates the zombie, makes sure it has a
 * motor with the factory's obstacle layers, initializes it and activates it.
 */
using System.Collections.Generic;
using DefaultNamespace;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace Zombie
{
    public class ZombieFactory : MonoBehaviour
    {
        [SerializeField]
        private Zombie ZombiePrefab;
        [SerializeField]
        private ZombieSO ZombieSO;
        [SerializeField]
        private Camera spawnCamera;
        [SerializeField]
        [Min(0f)]
        private float offscreenPadding = 2f;
        
        public LayerMask ObstacleLayers { get; set; }

        public bool IsConfigured
        {
            get
            {
                // The prefab must have a NavMeshAgent, because its agent type and area mask drive
                // every NavMesh sample.
                return ZombiePrefab != null && ZombieSO != null && ZombiePrefab.GetComponent<NavMeshAgent>() != null;
            }
        }

        public bool TryGetSpawnPosition(Transform point, out Vector3 position)
        {
            position = default;
            if (!IsConfigured || point == null) return false;

            NavMeshAgent agentPrefab = ZombiePrefab.GetComponent<NavMeshAgent>();
            NavMeshQueryFilter filter = new()
            {
                agentTypeID = agentPrefab.agentTypeID,
                areaMask = agentPrefab.areaMask
            };
            Vector3 requestedPosition = point.position;
            if (spawnCamera != null && spawnCamera.orthographic)
            {
                // Viewport x = 0 is the camera's left edge, found at the spawn point's depth from
                // the camera.
                float offscreenX = spawnCamera.ViewportToWorldPoint(new Vector3(
                    0f,
                    0.5f,
                    requestedPosition.z - spawnCamera.transform.position.z)).x;
                // Min only ever moves the point left. Example: with the left edge at -10 and
                // padding 2, a point at -5 becomes -12, while a point at -15 stays.
                requestedPosition.x = Mathf.Min(requestedPosition.x, offscreenX - offscreenPadding);
            }

            if (!NavMesh.SamplePosition(requestedPosition, out NavMeshHit hit, 0.3f, filter))
            {
                return false;
            }

            // Keeps the spawn point's z rather than the NavMesh height, so zombies stay on the
            // point's plane.
            position = new Vector3(hit.position.x, hit.position.y, point.position.z);
            return true;
        }

        public Zombie SpawnZombie(Transform point, List<Fence> fences, Player player)
        {
            if (player == null || !TryGetSpawnPosition(point, out Vector3 position))
            {
                Debug.LogWarning("Zombie spawn skipped: assign prefab/settings/player and place the spawn point on the baked XY NavMesh.", this);
                return null;
            }

            return SpawnAt(position, fences, player);
        }

        public Zombie SpawnScatteredZombie(Transform point, List<Fence> fences, Player player)
        {
            if (player == null || !TryGetSpawnPosition(point, out Vector3 center))
            {
                return null;
            }

            NavMeshAgent agent = ZombiePrefab.GetComponent<NavMeshAgent>();
            NavMeshQueryFilter filter = new()
            {
                agentTypeID = agent.agentTypeID,
                areaMask = agent.areaMask
            };
            for (int attempt = 0; attempt < 12; attempt++)
            {
                // Offsets lean to the left: x ranges from -4 to 0.3 and y from -1.4 to 1.4.
                Vector3 requested = center + new Vector3(
                    Random.Range(-4f, 0.3f),
                    Random.Range(-1.4f, 1.4f),
                    0f);
                if (!NavMesh.SamplePosition(requested, out NavMeshHit hit, 0.35f, filter))
                {
                    continue;
                }

                // Requires 0.4 units of clearance from any obstacle-layer collider.
                if (Physics2D.OverlapCircle(hit.position, 0.4f, ObstacleLayers) != null)
                {
                    continue;
                }

                return SpawnAt(new Vector3(hit.position.x, hit.position.y, center.z), fences, player);
            }

            // Returns null after 12 failed attempts, and no warning is logged here, unlike
            // SpawnZombie.
            return null;
        }

        private Zombie SpawnAt(Vector3 position, List<Fence> fences, Player player)
        {
            Zombie zombie = Object.Instantiate(ZombiePrefab, position, Quaternion.identity);
            CharacterMotor2D motor = zombie.GetComponent<CharacterMotor2D>();
            if (motor == null)
            {
                motor = zombie.gameObject.AddComponent<CharacterMotor2D>();
            }

            // The motor's obstacle layers are set before Initialize runs. A motor is added if the
            // prefab lacks one.
            motor.ObstacleLayers = ObstacleLayers;
            zombie.Initialize(ZombieSO, fences, player);
            // If the prefab is saved inactive, its components' Awake and OnEnable run here, after
            // Initialize.
            zombie.gameObject.SetActive(true);
            return zombie;
        }
    }
}
