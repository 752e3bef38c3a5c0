/*
 * Drives one enemy through a small state machine: it heads for the nearest fence, hits it until it
 * breaks, then chases and strikes the player. NavMeshAgent only plans paths here. It never moves
 * the object; CharacterMotor2D moves the body in FixedUpdate, and the agent's position is then
 * synced back to match. Update picks targets and starts attacks, while FixedUpdate applies motion
 * and detects contact with the fence. Fence destroyed and restored events flip the zombie into
 * chasing or route reconsideration. Crowd sound cooldowns are static, so they are shared by every
 * zombie.
 */
using System;
using System.Collections.Generic;
using DefaultNamespace;
using DefaultNamespace.Entity;
using DefaultNamespace.Global;
using UnityEngine;
using UnityEngine.AI;

namespace Zombie
{
    /// <summary>
    /// Usable only after Initialize has run; until then _initialized is false and the update loops
    /// and public movement calls do nothing.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent), typeof(CharacterMotor2D))]
    public class Zombie : MonoBehaviour, IDamageable
    {
        #region Variables

        [Tooltip("Distance at which collider movement takes over the final approach. This is NOT attack range.")]
        [SerializeField, Min(0.1f)] private float contactApproachDistance = 1f;
        /// <summary>
        /// Stopping distance passed to the agent while chasing a player it can fully reach.
        /// </summary>
        [SerializeField, Min(0.05f)] private float playerStoppingDistance = 0.65f;
        /// <summary>
        /// Largest collider-to-collider gap, in world units, at which a player strike still counts;
        /// it is measured between colliders, not between centres.
        /// </summary>
        [SerializeField, Min(0f)] private float playerAttackReach = 0.15f;
        /// <summary>
        /// Search radius used when snapping a requested destination onto the NavMesh before a path
        /// is calculated.
        /// </summary>
        [SerializeField, Min(0.3f)] private float targetProjectionDistance = 2f;
        /// <summary>
        /// Reused by CanHitPlayer for every line-of-sight raycast.
        /// </summary>
        private readonly List<RaycastHit2D> _attackObstacles = new();
        #endregion

        public ZombieModel Model;

        private NavMeshAgent _agent;
        private CharacterMotor2D _motor;
        private Collider2D _bodyCollider;
        private Rigidbody2D _body;
        private SpriteRenderer _sprite;
        [SerializeField] private ZombieAnimator zombieAnimator;
        private Collider2D _playerCollider;
        private IDamageable _playerDamageable;
        /// <summary>
        /// Earliest Time.time at which the next player strike may start; it is set when a strike
        /// lands or is cancelled.
        /// </summary>
        private float _nextPlayerAttack;
        
        /// <summary>
        /// True when the current agent path ends short of the destination; the zombie then walks to
        /// the end of the reachable area, and Update may look for a fence to break instead.
        /// </summary>
        private bool _followingPartialPath;
        /// <summary>
        /// While true, FixedUpdate pushes the body straight along _contactDirection instead of
        /// following the agent.
        /// </summary>
        private bool _contactApproach;
        private Vector2 _contactDirection;
        
        private NavMeshPath _path;
        private List<Fence> _fences;
        private Player _player;
        private Fence _targetFence;
        private RuntimeNavMesh2D _navigation;
        private Vector2 _fenceDestination;
        private bool _initialized;
        /// <summary>
        /// Set by the first fence destruction the zombie sees and cleared only by Initialize; after
        /// it is set, later fence events only trigger route reconsideration.
        /// </summary>
        private bool _breached;
        /// <summary>
        /// Asks the chase loop to check whether breaking a fence is now a better route than a
        /// blocked or partial path to the player.
        /// </summary>
        private bool _reconsiderFences;
        private float _waitUntil;
        private float _nextAttack;
        private float _nextRepath;
        private bool _hasDestination;
        /// <summary>
        /// Destination most recently handed to NavigateTo, used to detect a moved target;
        /// _pathDestination is the last corner of the path actually planned.
        /// </summary>
        private Vector2 _destination;
        private Vector2 _pathDestination;
        /// <summary>
        /// Fractional damage left over, kept between 0 and 1, so that small hits add up to whole
        /// points.
        /// </summary>
        private float _pendingDamage;
        /// <summary>
        /// Set in FixedUpdate when the body made too little progress; the next step then steers
        /// straight at the agent's steering target.
        /// </summary>
        private bool _blockedAlongPath;
        private static float nextCrowdGrowl;
        private static float nextCrowdHurt;
        private static float nextCrowdDeath;
        private float nextGrowl;

        public static event Action Died;

        public BehaviourState State { get; private set; }

        public bool PlayerAttacksEnabled { get; private set; } = true;

        /// <summary>
        /// Adds any missing agent or motor, then turns off the agent's own transform updates.
        /// Rotation and up-axis updates would tilt a sprite on the XY plane, and position updates
        /// would fight the motor.
        /// </summary>
        private void Awake()
        {
            _agent = GetComponent<NavMeshAgent>();
            if (_agent == null)
            {
                _agent = gameObject.AddComponent<NavMeshAgent>();
            }

            _motor = GetComponent<CharacterMotor2D>();
            if (_motor == null)
            {
                _motor = gameObject.AddComponent<CharacterMotor2D>();
            }

            _bodyCollider = GetComponent<BoxCollider2D>();
            _body = GetComponent<Rigidbody2D>();
            TryGetComponent(out _sprite);
            _path = new NavMeshPath();
            _agent.updateRotation = false;
            _agent.updateUpAxis = false;
            _agent.updatePosition = false;
            _agent.baseOffset = 0f;
        }

        private void LateUpdate()
        {
            if (_sprite != null)
            {
                // Places lower sprites in front of higher ones; for example y = 1.23 gives -12.3,
                // which rounds to order -12.
                _sprite.sortingOrder = Mathf.RoundToInt(-transform.position.y * 10f);
            }
        }

        #region Methods

        /// <summary>
        /// Resets the zombie, then arms it from config. It stops the agent and drops old fence
        /// listeners first, because these use the previous _fences list. A null config leaves the
        /// zombie idle and uninitialized. Resume only runs here if the object is active; otherwise
        /// OnEnable runs it later.
        /// </summary>
        public void Initialize(
            ZombieSO config,
            List<Fence> fences,
            Player player)
        {
            if (_agent == null)
            {
                // Awake has not run yet when Initialize is called on an inactive object, so the
                // components are fetched here.
                Awake();
            }

            HaltAgent();
            Unsubscribe();
            _initialized = false;
            State = BehaviourState.Idle;

            if (config == null)
            {
                return;
            }

            if (Model != null)
            {
                // Keeps a replaced model from still calling Die.
                Model.DeathEvent.RemoveListener(Die);
            }

            Model = new ZombieModel(
                config.MaxHealth,
                config.RollSpawnHealth(),
                config.Damage,
                config.TimeBetweenAttacks);
            Model.DeathEvent.AddListener(Die);
            _pendingDamage = 0f;
            _agent.speed = Mathf.Max(0f, config.Speed);
            _agent.autoRepath = true;
            // The list is copied, so later changes to the caller's list do not affect targeting.
            _fences = fences == null ? new List<Fence>() : new List<Fence>(fences);
            _player = player;
            nextGrowl = Time.time + UnityEngine.Random.Range(1.5f, 4f);
            _playerCollider = player != null ? player.GetComponentInChildren<Collider2D>() : null;
            _playerDamageable = player != null ? player.GetComponent<IDamageable>() : null;
            _nextPlayerAttack = 0f;
            PlayerAttacksEnabled = true;
            _navigation = null;
            _targetFence = null;
            _breached = false;
            _reconsiderFences = false;
            _contactApproach = false;
            _initialized = true;

            if (isActiveAndEnabled)
            {
                Resume();
            }
        }

        /// <summary>
        /// Ignores hits on an uninitialized or dead zombie, and ignores hits that are not positive
        /// and finite. Fractions are stored, and only whole points reach the model. For example,
        /// three hits of 0.4 give pending 0.4, then 0.8, then 1.2; the third applies 1 point and
        /// keeps 0.2.
        /// </summary>
        public void ApplyDamage(float damage)
        {
            if (!_initialized || Model == null || Model.Health <= 0 || damage <= 0f
                || float.IsNaN(damage) || float.IsInfinity(damage))
            {
                return;
            }

            // Capping at the remaining health stops one huge hit from leaving a large fraction
            // behind.
            _pendingDamage += Mathf.Min(damage, Model.Health);
            var visibleDamage = Mathf.FloorToInt(_pendingDamage);
            _pendingDamage -= visibleDamage;
            var before = Model.Health;
            Bounds bounds = _sprite != null ? _sprite.bounds : new Bounds(transform.position + Vector3.up * 0.5f, Vector3.one);
            Model.Damage(visibleDamage);
            // Measured from the model instead of taken from visibleDamage, so the popup shows only
            // what the model actually removed.
            var actualDamage = before - Model.Health;
            if (actualDamage > 0)
            {
                ZombieDamagePopups.Show(gameObject.scene, bounds, actualDamage, Model.Health == 0);
            }

            if (Model.Health > 0)
            {
                TryPlayReaction(SoundId.ZombieCrowdHurt, ref nextCrowdHurt, 0.35f);
            }
        }

        /// <summary>
        /// Used by the final phase: the zombie stops attacking the player, moves at the given speed
        /// and hits fences with fenceDamage every 0.35 s.
        /// </summary>
        public void ConfigureFinale(float speed, int fenceDamage)
        {
            SetPlayerAttacksEnabled(false);
            if (_agent != null)
            {
                _agent.speed = speed;
            }

            if (Model != null)
            {
                Model.DamageStrength = fenceDamage;
                Model.TimeBetweenAttacks = 0.35f;
            }
        }

        /// <summary>
        /// Turning attacks off during a chase also cancels a swing already playing, so its impact
        /// callback cannot land.
        /// </summary>
        public void SetPlayerAttacksEnabled(bool value)
        {
            PlayerAttacksEnabled = value;
            if (!value && State == BehaviourState.ChasingPlayer && zombieAnimator != null)
            {
                zombieAnimator.CancelAttack();
            }
        }

        public void SetFinaleSpeed(float speed)
        {
            if (_agent != null)
            {
                _agent.speed = Mathf.Max(0f, speed);
            }
        }

        /// <summary>
        /// Runs once per life: clearing _initialized makes any further DeathEvent calls return
        /// early. Colliders and the agent are turned off before the death animation so the corpse
        /// no longer blocks or pathfinds. The object is destroyed when the animation finishes, or
        /// at once if there is no active animator.
        /// </summary>
        private void Die()
        {
            if (!_initialized)
            {
                return;
            }

            StopMove();
            _initialized = false;
            Unsubscribe();
            foreach (Collider2D col in GetComponentsInChildren<Collider2D>())
            {
                col.enabled = false;
            }
            if (_agent != null)
            {
                _agent.enabled = false;
            }

            PlayDeathSound();
            Died?.Invoke();
            if (zombieAnimator != null && zombieAnimator.isActiveAndEnabled)
            {
                zombieAnimator.PlayDeath(() => Destroy(gameObject));
            }
            else
            {
                gameObject.SetActive(false);
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Resets the shared cooldowns when the subsystems are registered, so values from an
        /// earlier play session in the same process do not silence sounds.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetAudioCooldowns()
        {
            nextCrowdGrowl = 0f;
            nextCrowdHurt = 0f;
            nextCrowdDeath = 0f;
        }

        /// <summary>
        /// Only one crowd death sound plays at a time; the next may start 0.08 s after the current
        /// clip ends.
        /// </summary>
        private static void PlayDeathSound()
        {
            if (Time.time < nextCrowdDeath)
            {
                return;
            }

            var duration = MusicSystem.PlayTimedSfx(SoundId.ZombieCrowdDeath);
            nextCrowdDeath = Time.time + duration + 0.08f;
        }

        /// <summary>
        /// Throttles a sound across all zombies that share nextAllowedTime; calls inside the
        /// interval are dropped, not queued.
        /// </summary>
        private static void TryPlayReaction(SoundId sound, ref float nextAllowedTime, float interval)
        {
            if (Time.time < nextAllowedTime)
            {
                return;
            }

            nextAllowedTime = Time.time + interval;
            MusicSystem.PlaySfx(sound);
        }

        /// <summary>
        /// Growls only when player attacks are enabled and the player is within 6 units (squared
        /// distance 36). A per-zombie cooldown of 7 to 12 s and a crowd-wide one of 2.8 to 4.5 s
        /// must both have run out.
        /// </summary>
        private void TryGrowl()
        {
            if (!PlayerAttacksEnabled || Time.time < nextGrowl || Time.time < nextCrowdGrowl || _player == null ||
                ((Vector2)_player.transform.position - (Vector2)transform.position).sqrMagnitude > 36f)
            {
                return;
            }

            nextGrowl = Time.time + UnityEngine.Random.Range(7f, 12f);
            nextCrowdGrowl = Time.time + UnityEngine.Random.Range(2.8f, 4.5f);
            MusicSystem.PlaySfx(SoundId.ZombieCrowdGrowl);
        }

        /// <summary>
        /// Decides targets and attacks each frame. Nothing runs while the game is paused, before
        /// Initialize, or while an animation such as an attack or death is playing.
        /// </summary>
        private void Update()
        {
            if (Time.timeScale == 0f || !_initialized || (zombieAnimator != null && zombieAnimator.IsPlaying))
            {
                return;
            }

            TryGrowl();

            if (State == BehaviourState.Waiting)
            {
                if (Time.time < _waitUntil)
                {
                    return;
                }

                // Once the wait is over, the state becomes ChasingPlayer and the same frame goes
                // on to the chase case.
                StartMoveToPlayer();
            }

            // While the fence's navigation is being rebuilt, paths would be invalid, so the agent
            // stays stopped until the rebuild ends.
            if (_navigation != null && _navigation.IsUpdating)
            {
                HaltAgent();
                return;
            }

            switch (State)
            {
                case BehaviourState.MovingToFence:
                    // A missing or broken target ends fence work, and the zombie goes after the
                    // player.
                    if (_targetFence == null || _targetFence.IsDestroyed)
                    {
                        StartMoveToPlayer();
                    }
                    else if (_motor.TryGetApproachDirection(
                        _targetFence.Body,
                        contactApproachDistance,
                        out _contactDirection))
                    {
                        // Near the fence the agent stops, and FixedUpdate moves the collider
                        // directly until it touches the fence.
                        HaltAgent();
                        _contactApproach = true;
                    }
                    else
                    {
                        _contactApproach = false;
                        NavigateTo(_fenceDestination, 0.08f);
                    }
                    break;

                case BehaviourState.AttackingFence:
                    if (_targetFence == null || _targetFence.IsDestroyed)
                    {
                        StartMoveToPlayer();
                    }
                    else if (!CanHitFence())
                    {
                        // Lost contact with the fence, for example after being pushed, so the
                        // approach starts again.
                        StartMoveToFence(_targetFence);
                    }
                    else if (Time.time >= _nextAttack)
                    {
                        Fence fence = _targetFence;
                        BeginAttack(fence.Body.bounds.center, () =>
                        {
                            // The impact callback runs after the animation, so it checks again
                            // that the same fence is still targeted and touching before dealing
                            // damage.
                            _nextAttack = Time.time + Mathf.Max(0.01f, Model.TimeBetweenAttacks);
                            if (_initialized && State == BehaviourState.AttackingFence
                                && fence != null
                                && fence == _targetFence
                                && CanHitFence())
                            {
                                fence.ApplyDamage(Model.DamageStrength, this);
                            }
                        });
                    }
                    break;

                case BehaviourState.ChasingPlayer:
                    if (_player == null)
                    {
                        StopMove();
                    }
                    else
                    {
                        // Repaths toward the player's current position, throttled inside
                        // NavigateTo.
                        NavigateTo(_player.transform.position, playerStoppingDistance);
                        // When the player cannot be fully reached, the zombie looks for a fence it
                        // can fully reach and attacks that instead.
                        if (_reconsiderFences
                            && (!_hasDestination || _followingPartialPath)
                            && TryTargetReachableFence())
                        {
                            break;
                        }
                        // A complete path to the player exists, so there is no longer a reason to
                        // look for fences.
                        if (_reconsiderFences && _hasDestination && !_followingPartialPath)
                        {
                            _reconsiderFences = false;
                        }
                        TryAttackPlayer();
                    }
                    break;
            }
        }

        /// <summary>
        /// Moves the body each physics step. During a contact approach it pushes straight toward
        /// the fence. Otherwise it turns the agent's desired velocity into a motor move and writes
        /// the resulting position back into agent.nextPosition, so the agent plans from where the
        /// body really is.
        /// </summary>
        private void FixedUpdate()
        {
            if (!_initialized || _agent == null
                || (zombieAnimator != null && zombieAnimator.IsPlaying)
                || State is BehaviourState.Waiting or BehaviourState.Idle
                || (_navigation != null && _navigation.IsUpdating))
            {
                return;
            }

            if (_contactApproach && _targetFence != null && !_targetFence.IsDestroyed)
            {
                _motor.Move(_contactDirection * (_agent.speed * Time.fixedDeltaTime));
                if (State == BehaviourState.MovingToFence && _motor.IsBlockedBy(_targetFence.Body))
                {
                    HaltAgent();
                    State = BehaviourState.AttackingFence;
                    // Setting the next attack time to now makes the first strike begin on the next
                    // Update.
                    _nextAttack = Time.time;
                }
                return;
            }

            if (!_agent.isActiveAndEnabled || !_agent.isOnNavMesh)
            {
                return;
            }

            var agentPosition = _agent.nextPosition;
            Vector2 before = _body.position;
            // The agent's velocity is capped at its speed and scaled to one physics step.
            Vector2 requestedMove = Vector2.ClampMagnitude(_agent.velocity, _agent.speed)
                * Time.fixedDeltaTime;
            if (_blockedAlongPath && _agent.hasPath && !_agent.pathPending)
            {
                requestedMove = Vector2.ClampMagnitude(
                    (Vector2)_agent.steeringTarget - before,
                    _agent.speed * Time.fixedDeltaTime);
            }
            _motor.Move(requestedMove);
            Vector2 after = _body.position;
            // Flags the step as blocked when progress along the request is under 75% of its
            // length. For example, a 0.1 request has squared length 0.01; moving 0.05 along it
            // gives a dot product of 0.005, which is below 0.0075, so it counts as blocked.
            _blockedAlongPath = requestedMove.sqrMagnitude > 0.000001f
                && Vector2.Dot(after - before, requestedMove) < requestedMove.sqrMagnitude * 0.75f;
            _agent.nextPosition = new Vector3(after.x, after.y, agentPosition.z);
        }

        /// <summary>
        /// Fence destroyed handler. On the first breach, a zombie that was hitting a fence someone
        /// else broke waits 2 s; every other zombie chases at once. After the first breach, each
        /// later destruction only sends the zombie to reconsider routes, unless it is still
        /// waiting.
        /// </summary>
        private void FenceDestroyed(Transform destroyed)
        {
            if (destroyed == null)
            {
                return;
            }

            Fence fence = destroyed.GetComponent<Fence>();
            if (fence == null)
            {
                return;
            }

            if (_breached)
            {
                if (State != BehaviourState.Waiting)
                {
                    ReconsiderRoutes(fence);
                }
                return;
            }

            bool wasAttacking = State == BehaviourState.AttackingFence && fence.LastAttacker != this;
            _breached = true;
            _contactApproach = false;
            _targetFence = null;
            // The broken fence's navigation object is kept so Update can pause while it is
            // rebuilding.
            _navigation = fence.Navigation;
            _waitUntil = Time.time + (wasAttacking ? 2f : 0f);
            HaltAgent();
            State = wasAttacking ? BehaviourState.Waiting : BehaviourState.ChasingPlayer;
        }

        private void FenceRestored(Transform restored)
        {
            if (restored != null && restored.TryGetComponent(out Fence fence))
            {
                ReconsiderRoutes(fence);
            }
        }

        /// <summary>
        /// Drops the current fence target and goes back to chasing with _reconsiderFences set, so
        /// the chase loop can compare paths again after the navigation changed.
        /// </summary>
        private void ReconsiderRoutes(Fence fence)
        {
            _navigation = fence.Navigation;
            _reconsiderFences = true;
            _contactApproach = false;
            _targetFence = null;
            HaltAgent();
            if (State != BehaviourState.Waiting)
            {
                State = BehaviourState.ChasingPlayer;
            }
        }

        /// <summary>
        /// Among fences that are not broken, picks the nearest one by squared distance to its
        /// closest collider point, but only if a complete NavMesh path reaches the point in front
        /// of it. Fences farther than the best one so far are skipped before any path is
        /// calculated. It returns false when the agent is off the NavMesh or no fence qualifies.
        /// </summary>
        private bool TryTargetReachableFence()
        {
            if (!_agent.isOnNavMesh)
            {
                return false;
            }

            Fence nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (var fence in _fences)
            {
                if (fence == null || fence.IsDestroyed)
                {
                    continue;
                }
                float distance = ((Vector2)transform.position - fence.Body.ClosestPoint(transform.position)).sqrMagnitude;
                if (distance >= nearestDistance)
                {
                    continue;
                }
                Vector2 bodyApproach = fence.AttackPosition(
                    transform.position,
                    Mathf.Max(_agent.radius, _bodyCollider.bounds.extents.magnitude) + 0.1f);
                var filter = new NavMeshQueryFilter
                {
                    agentTypeID = _agent.agentTypeID,
                    areaMask = _agent.areaMask
                };
                Vector3 navigable = new(bodyApproach.x, bodyApproach.y, _agent.nextPosition.z);
                // The point must lie within 0.5 of the NavMesh, and the path to it must be
                // complete; partial paths are rejected.
                if (NavMesh.SamplePosition(navigable, out NavMeshHit hit, 0.5f, filter)
                    && _agent.CalculatePath(hit.position, _path)
                    && _path.status == NavMeshPathStatus.PathComplete)
                {
                    nearest = fence;
                    nearestDistance = distance;
                }
            }

            if (nearest == null)
            {
                return false;
            }

            _reconsiderFences = false;
            StartMoveToFence(nearest);
            return true;
        }

        /// <summary>
        /// Pre-breach entry point: goes for the nearest fence that still has health, measured by
        /// straight-line distance only, or chases the player when none is left.
        /// </summary>
        public void StartMoveToNearestFence()
        {
            if (!_initialized || !isActiveAndEnabled || _breached)
            {
                return;
            }

            Fence nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (var fence in _fences)
            {
                if (fence == null || fence.IsDestroyed || fence.Model == null || fence.Model.Health <= 0)
                {
                    continue;
                }
                float distance = ((Vector2)transform.position - fence.Body.ClosestPoint(transform.position))
                    .sqrMagnitude;
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = fence;
                }
            }

            if (nearest != null)
            {
                StartMoveToFence(nearest);
            }
            else
            {
                StartMoveToPlayer();
            }
        }

        /// <summary>
        /// Picks an attack point in front of the fence, offset by the zombie's body size in the
        /// approach direction. For example, with extents (0.3, 0.5), a horizontal normal gives a
        /// radius of 0.3, while a diagonal normal (0.707, 0.707) gives about 0.57.
        /// </summary>
        public void StartMoveToFence(Fence fence)
        {
            if (!_initialized || !isActiveAndEnabled || fence == null || fence.IsDestroyed)
            {
                return;
            }

            HaltAgent();

            _targetFence = fence;
            _contactApproach = false;
            Vector2 normal = (fence.Body.ClosestPoint(transform.position) - (Vector2)transform.position).normalized;
            Vector2 extents = _bodyCollider.bounds.extents;
            float bodyRadius = Mathf.Abs(normal.x) * extents.x + Mathf.Abs(normal.y) * extents.y;
            _fenceDestination = fence.AttackPosition(transform.position, Mathf.Max(_agent.radius, bodyRadius) + 0.1f);
            State = BehaviourState.MovingToFence;
        }

        /// <summary>
        /// A fence counts as hittable only while the motor reports the body pressed against it, so
        /// reaching the stand point alone is not enough.
        /// </summary>
        private bool CanHitFence()
        {
            return _targetFence != null
                && !_targetFence.IsDestroyed
                && _motor.IsBlockedBy(_targetFence.Body);
        }

        /// <summary>
        /// Starts a player strike when the cooldown has run out and CanHitPlayer passes. The impact
        /// callback restarts the cooldown and checks the chase state and reach again before dealing
        /// damage.
        /// </summary>
        private void TryAttackPlayer()
        {
            if (_playerDamageable == null || _playerCollider == null || !_playerCollider.enabled
                || !_playerCollider.gameObject.activeInHierarchy || Time.time < _nextPlayerAttack)
            {
                return;
            }

            if (!CanHitPlayer())
            {
                return;
            }

            BeginAttack(_playerCollider.bounds.center, () =>
            {
                _nextPlayerAttack = Time.time + Mathf.Max(0.01f, Model.TimeBetweenAttacks);
                if (_initialized && State == BehaviourState.ChasingPlayer && CanHitPlayer())
                {
                    MusicSystem.PlaySfx(SoundId.Thud);
                    _playerDamageable.ApplyDamage(Model.DamageStrength);
                }
            });
        }

        /// <summary>
        /// Without an active animator, the impact runs at once. Otherwise the agent is halted and
        /// the animator calls the impact at the moment of the hit.
        /// </summary>
        private void BeginAttack(Vector2 target, Action impact)
        {
            if (zombieAnimator == null || !zombieAnimator.isActiveAndEnabled)
            {
                impact();
                return;
            }

            HaltAgent();
            zombieAnimator.PlayAttack(target, impact);
        }

        /// <summary>
        /// The player is hittable when the collider gap is within playerAttackReach and a raycast
        /// between the collider centres hits no obstacle. Hits on the zombie's own colliders or the
        /// player's colliders are ignored.
        /// </summary>
        private bool CanHitPlayer()
        {
            if (!PlayerAttacksEnabled || _player == null || _playerCollider == null || !_playerCollider.enabled
                || !_playerCollider.gameObject.activeInHierarchy)
            {
                return false;
            }

            ColliderDistance2D gap = _bodyCollider.Distance(_playerCollider);
            if (!gap.isValid || gap.distance > playerAttackReach)
            {
                return false;
            }

            var origin = (Vector2)_bodyCollider.bounds.center;
            Vector2 towardPlayer = (Vector2)_playerCollider.bounds.center - origin;
            var filter = new ContactFilter2D { useTriggers = false };
            filter.SetLayerMask(_motor.ObstacleLayers);
            Physics2D.Raycast(origin, towardPlayer.normalized, filter, _attackObstacles, towardPlayer.magnitude);
            foreach (RaycastHit2D hit in _attackObstacles)
            {
                if (!hit.collider.transform.IsChildOf(transform)
                    && !hit.collider.transform.IsChildOf(_player.transform))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns early when already chasing, so calling it every frame does not reset the current
        /// path, and while a wait is still running.
        /// </summary>
        public void StartMoveToPlayer()
        {
            if (!_initialized || !isActiveAndEnabled)
            {
                return;
            }

            if (State == BehaviourState.Waiting && Time.time < _waitUntil)
            {
                return;
            }

            if (State == BehaviourState.ChasingPlayer)
            {
                return;
            }

            HaltAgent();
            _contactApproach = false;
            _targetFence = null;
            // With no player to chase, the zombie goes idle.
            State = _player != null ? BehaviourState.ChasingPlayer : BehaviourState.Idle;
        }

        public void StopMove()
        {
            HaltAgent();
            _contactApproach = false;
            State = BehaviourState.Idle;
        }

        /// <summary>
        /// The local path flags are cleared even when the agent is off the NavMesh. This forces the
        /// next NavigateTo call to plan a fresh path at once.
        /// </summary>
        private void HaltAgent()
        {
            _blockedAlongPath = false;
            _hasDestination = false;
            _nextRepath = 0f;
            if (_agent == null || !_agent.isActiveAndEnabled || !_agent.isOnNavMesh)
            {
                return;
            }

            _agent.isStopped = true;
            _agent.ResetPath();
            _agent.velocity = Vector3.zero;
        }

        /// <summary>
        /// Plans a path at most every 0.2 s, and only when the target moved more than 0.1 units or
        /// the current path is missing or stale. The destination is snapped onto the NavMesh first.
        /// A partial path is followed with a 0.08 stopping distance so the zombie walks to its end.
        /// Returns true only on a complete path once within stoppingDistance + 0.05 of its last
        /// corner.
        /// </summary>
        private bool NavigateTo(Vector2 destination, float stoppingDistance)
        {
            if (!_agent.isActiveAndEnabled || !_agent.isOnNavMesh)
            {
                return false;
            }

            _agent.stoppingDistance = _followingPartialPath ? 0.08f : stoppingDistance;
            bool destinationChanged = !_hasDestination
                || (destination - _destination).sqrMagnitude > 0.01f;
            if (Time.time >= _nextRepath)
            {
                if (destinationChanged || !_agent.hasPath || _agent.isPathStale)
                {
                    _nextRepath = Time.time + 0.2f;
                    Vector2 body = _body.position;
                    // Syncs the agent to the body before planning, because FixedUpdate moves the
                    // body, not the agent.
                    _agent.nextPosition = new Vector3(body.x, body.y, _agent.nextPosition.z);
                    var filter = new NavMeshQueryFilter
                    {
                        agentTypeID = _agent.agentTypeID,
                        areaMask = _agent.areaMask
                    };
                    Vector3 navigable = new(destination.x, destination.y, _agent.nextPosition.z);
                    if (!NavMesh.SamplePosition(navigable, out NavMeshHit target,
                            targetProjectionDistance, filter)
                        || !_agent.CalculatePath(target.position, _path)
                        || _path.status == NavMeshPathStatus.PathInvalid)
                    {
                        return false;
                    }
                    Vector3[] corners = _path.corners;
                    if (corners.Length == 0)
                    {
                        return false;
                    }
                    var partial = _path.status == NavMeshPathStatus.PathPartial;
                    if (!_agent.SetPath(_path))
                    {
                        return false;
                    }
                    _destination = destination;
                    _pathDestination = corners[^1];
                    _followingPartialPath = partial;
                    _agent.stoppingDistance = partial ? 0.08f : stoppingDistance;
                    _hasDestination = true;
                    _agent.isStopped = false;
                }
            }

            return _hasDestination
                && !_agent.pathPending
                && _agent.pathStatus == NavMeshPathStatus.PathComplete
                && Vector2.Distance(transform.position, _pathDestination) <= stoppingDistance + 0.05f;
        }

        /// <summary>
        /// Listeners are removed before they are added, so calling Resume again never registers
        /// them twice. If fences were already broken before this zombie was armed, the earliest one
        /// by DestructionOrder is replayed as a breach, so the zombie starts in the right phase.
        /// </summary>
        private void Resume()
        {
            foreach (var fence in _fences)
            {
                if (fence != null)
                {
                    fence.OnFenceDestroyed.RemoveListener(FenceDestroyed);
                    fence.OnFenceDestroyed.AddListener(FenceDestroyed);
                    fence.OnFenceRestored.RemoveListener(FenceRestored);
                    fence.OnFenceRestored.AddListener(FenceRestored);
                }
            }

            if (!_breached)
            {
                Fence established = null;
                foreach (var fence in _fences)
                {
                    if (fence != null && fence.IsDestroyed
                        && (established == null || fence.DestructionOrder < established.DestructionOrder))
                    {
                        established = fence;
                    }
                }
                if (established != null)
                {
                    FenceDestroyed(established.transform);
                }
            }

            if (_breached)
            {
                _reconsiderFences = true;
                StartMoveToPlayer();
            }
            else
            {
                StartMoveToNearestFence();
            }
        }

        private void Unsubscribe()
        {
            if (_fences == null)
            {
                return;
            }

            foreach (var fence in _fences)
            {
                if (fence != null)
                {
                    fence.OnFenceDestroyed.RemoveListener(FenceDestroyed);
                    fence.OnFenceRestored.RemoveListener(FenceRestored);
                }
            }
        }

        private void OnEnable()
        {
            if (_initialized)
            {
                Resume();
            }
        }

        /// <summary>
        /// Paired with OnEnable, which subscribes again through Resume when the zombie is
        /// re-enabled.
        /// </summary>
        private void OnDisable()
        {
            HaltAgent();
            Unsubscribe();
        }

        private void OnDestroy()
        {
            Unsubscribe();
            if (Model != null)
            {
                Model.DeathEvent.RemoveListener(Die);
            }
        }

        #endregion

        /// <summary>
        /// Idle is inert, Waiting holds until _waitUntil, and the other three states are handled by
        /// the Update switch.
        /// </summary>
        public enum BehaviourState
        {
            Idle,
            MovingToFence,
            AttackingFence,
            Waiting,
            ChasingPlayer
        }
    }
}
