/*
 * Spawns zombie waves. Start passes obstacle layers and navigation to the player, factory and
 * fences, then runs a coroutine that waits for the nav mesh to finish building and checks every
 * spawn point lies on it. Each frame the coroutine rolls a wave size when the wave timer fires and
 * nothing is pending, then releases pending zombies one at a time, spaced apart and rotating
 * through the three spawn points. Reaching the saved-ship threshold switches to larger waves,
 * shorter intervals and a higher cap on live zombies. Disabling stops the coroutine, and enabling
 * again after Start restarts it.
 */
using System.Collections;
using System.Collections.Generic;
using Zombie;
using UnityEngine;
using UnityEngine.Serialization;

namespace DefaultNamespace.Global
{
    public class GameManager : MonoBehaviour
    {
        [SerializeField] private Player Player;
        /// <summary>
        /// StartSpawning requires exactly three entries, and the rotation below wraps modulo 3.
        /// </summary>
        [SerializeField] private List<Transform> ZombieSpawnPoints = new(3);
        [SerializeField] private ZombieFactory Factory;
        [SerializeField] private RuntimeNavMesh2D Navigation;
        [FormerlySerializedAs("Fances")]
        [SerializeField] private List<Fence> Fences = new();
        [SerializeField] private Vector2 waveIntervalSeconds = new Vector2(13f, 17f);
        [SerializeField] private Vector2 secondPhaseWaveIntervalSeconds = new Vector2(10f, 14f);
        [SerializeField] private Vector2Int firstPhaseWaveSize = new Vector2Int(3, 4);
        [SerializeField] private Vector2Int secondPhaseWaveSize = new Vector2Int(6, 7);
        [SerializeField, Min(1)] private int secondPhaseAfterShips = 5;
        [SerializeField, Min(1)] private int penaltyWaveSize = 10;
        [SerializeField, Min(0.05f)] private float spawnSpacing = 0.35f;

        /// <summary>
        /// _pendingSpawns counts zombies still queued; waves and penalty requests both add to it.
        /// </summary>
        private int _savedShips, _pendingSpawns;
        private float _nextWaveAt, _nextSpawnAt;
        private Coroutine _spawnCoroutine;
        private int _nextSpawnPoint;
        /// <summary>
        /// OnEnable runs before Start, so this flag keeps spawning from starting until Start has
        /// run.
        /// </summary>
        private bool _started;

        public bool IsSecondPhase => _savedShips >= secondPhaseAfterShips;
        public int PendingSpawns => _pendingSpawns;

        public void SetSavedShips(int count) => _savedShips = Mathf.Max(0, count);

        /// <summary>
        /// Adds at least one zombie to the queue even if the configured size is below one.
        /// </summary>
        public void RequestPenaltyWave() => _pendingSpawns += Mathf.Max(1, penaltyWaveSize);

        /// <summary>
        /// Returns null if any reference is missing, the nav mesh is rebuilding or the index is out
        /// of range; it doesn't touch the pending count or rotation.
        /// </summary>
        public Zombie.Zombie SpawnFinaleZombie(int spawnPointIndex)
        {
            if (Player == null || Factory == null || !Factory.IsConfigured || Navigation == null ||
                Navigation.IsUpdating || ZombieSpawnPoints == null || spawnPointIndex < 0 ||
                spawnPointIndex >= ZombieSpawnPoints.Count) return null;
            Factory.ObstacleLayers = Navigation.ObstacleLayers;
            return Factory.SpawnScatteredZombie(ZombieSpawnPoints[spawnPointIndex], Fences, Player);
        }

        private int RollWaveSize()
        {
            var range = IsSecondPhase ? secondPhaseWaveSize : firstPhaseWaveSize;
            var min = Mathf.Max(1, range.x);
            // Integer Random.Range excludes its upper bound, hence +1: a range of (3,4) yields 3
            // or 4, and a max below the min always yields the min.
            return Random.Range(min, Mathf.Max(min, range.y) + 1);
        }

        private void Start()
        {
            _started = true;
            Invoke(nameof(PlayStartSound), 5f);
            if (Navigation != null)
            {
                if (Player != null) Player.ConfigureObstacleLayers(Navigation.ObstacleLayers);
                if (Factory != null) Factory.ObstacleLayers = Navigation.ObstacleLayers;
            }
            StartSpawning();
        }

        private void PlayStartSound()
        {
            MusicSystem.PlaySfx(SoundId.GameStart, true);
        }

        private void StartSpawning()
        {
            // Prevents a second loop when OnEnable and Start both call this.
            if (_spawnCoroutine != null) return;
            if (Player == null || Factory == null || !Factory.IsConfigured || Navigation == null ||
                !Navigation.isActiveAndEnabled || ZombieSpawnPoints == null || ZombieSpawnPoints.Count != 3)
            {
                Debug.LogError("GameManager: assign Player, Factory, Navigation with a baked XY NavMesh, and exactly 3 spawn points.", this);
                return;
            }

            Fences ??= new List<Fence>();
            foreach (var fence in Fences)
                if (fence != null) fence.SetNavigation(Navigation);
            _spawnCoroutine = StartCoroutine(SpawnLoop());
        }

        private bool ValidateSpawnPoints()
        {
            foreach (var point in ZombieSpawnPoints)
            {
                if (Factory.TryGetSpawnPosition(point, out _)) continue;
                var location = point != null
                    ? $"'{point.name}', world position {point.position:F3}, local position {point.localPosition:F3}, parent '{(point.parent != null ? point.parent.name : "none")}'"
                    : "unassigned spawn point";
                Debug.LogError($"GameManager: {location} is not within 0.3 units of the NavMesh for the zombie's agent type. Check WORLD Z and the parent's rotation: rotate only the Navigation Surface to XY, not the spawn-point group.", point != null ? point.gameObject : gameObject);
                return false;
            }
            return true;
        }

        private IEnumerator SpawnLoop()
        {
            // Waits one frame so other components' Start, including the nav mesh's rebuild
            // request, has run before IsUpdating is checked.
            yield return null;
            while (Navigation != null && Navigation.IsUpdating) yield return null;
            if (Navigation == null || Factory == null || !ValidateSpawnPoints())
            {
                _spawnCoroutine = null;
                yield break;
            }

            while (Player != null)
            {
                // Idles while the game is paused or the nav mesh is rebuilding.
                if (Time.timeScale == 0f || Navigation != null && Navigation.IsUpdating)
                {
                    yield return null;
                    continue;
                }

                if (Player != null && Factory != null && ZombieSpawnPoints.Count == 3)
                {
                    if (Time.time >= _nextWaveAt)
                    {
                        // A new size is rolled only when the queue is empty; if 2 zombies remain
                        // when the timer fires, they carry over and no new wave is added.
                        if (_pendingSpawns == 0) _pendingSpawns = RollWaveSize();
                        var interval = IsSecondPhase ? secondPhaseWaveIntervalSeconds : waveIntervalSeconds;
                        var min = Mathf.Max(0.1f, interval.x);
                        _nextWaveAt = Time.time + Random.Range(min, Mathf.Max(min, interval.y));
                    }

                    if (_pendingSpawns > 0 && Time.time >= _nextSpawnAt)
                    {
                        // The spacing timer advances before the cap check, so at the cap spawning
                        // is retried one spacing later.
                        _nextSpawnAt = Time.time + Mathf.Max(0.05f, spawnSpacing);
                        if (HasReachedZombieLimit()) { yield return null; continue; }
                        // A failed spawn keeps both the count and the spawn point, so the same
                        // point is retried after the spacing.
                        if (Factory.SpawnZombie(ZombieSpawnPoints[_nextSpawnPoint], Fences, Player) != null)
                        {
                            _pendingSpawns--;
                            // Cycles through spawn points 0, 1, 2, then back to 0.
                            _nextSpawnPoint = (_nextSpawnPoint + 1) % 3;
                        }
                    }
                }
                else break;
                yield return null;
            }

            _spawnCoroutine = null;
        }

        private bool HasReachedZombieLimit()
        {
            // Counts zombies whose model has health above zero and stops at the cap of 11, or 16
            // in the second phase.
            var limit = IsSecondPhase ? 16 : 11;
            var alive = 0;
            foreach (var zombie in Object.FindObjectsByType<Zombie.Zombie>(FindObjectsSortMode.None))
            {
                var model = zombie.Model;
                if (model != null && model.Health > 0 && ++alive >= limit) return true;
            }
            return false;
        }

        private void OnEnable()
        {
            if (_started) StartSpawning();
        }

        private void OnDisable()
        {
            if (_spawnCoroutine != null) StopCoroutine(_spawnCoroutine);
            _spawnCoroutine = null;
        }
    }
}
