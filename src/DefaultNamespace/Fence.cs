/*
 * Implements a breakable fence section that keeps a FenceModel health record, swaps in damaged
 * sprites as health falls, and opens or closes a gap in a runtime 2D navmesh. Zombies call
 * ApplyDamage. When the model's death event reaches DestroyFence, the section hides its renderers
 * and colliders, its navmesh modifiers are excluded from the build, and a rebuild is requested.
 * Repair refills health. Restoration is attempted on every Update and only completes once health
 * is full, no zombie overlaps the section, and every overlapping player can be pushed clear to the
 * right. FenceBreakParticles builds one-shot break or restore effects at runtime and removes them
 * when they finish.
 */
using DefaultNamespace.Global;
using NavMeshPlus.Components;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Zombie;

namespace DefaultNamespace
{
    /// <summary>
    /// A wall section with its own health and a physics blocker.
    /// Damage selects one of two damaged sprites.
    /// </summary>
    [RequireComponent(typeof(NavMeshModifier), typeof(BoxCollider2D))]
    public class Fence : MonoBehaviour
    {
        /// <summary>
        /// Used only by Awake as both the starting and the maximum health of the model.
        /// </summary>
        [SerializeField, Min(1)] private int health = 30;
        [SerializeField] private RuntimeNavMesh2D navigation;
        /// <summary>
        /// Either damaged sprite may be left unassigned; the sprite captured in Awake is then shown
        /// for that stage.
        /// </summary>
        [SerializeField] private Sprite crackedSprite;
        [SerializeField] private Sprite splinteredSprite;
        private SpriteRenderer _sprite;
        private Sprite _intactSprite;

        public bool IsDestroyed { get; private set; }
        /// <summary>
        /// Zero while the fence stands; otherwise the value the shared counter held after this
        /// fence broke, so fences can be ordered by when they fell.
        /// </summary>
        public long DestructionOrder { get; private set; }
        public Zombie.Zombie LastAttacker { get; private set; }

        public Collider2D Body => GetComponent<BoxCollider2D>();
        public FenceModel Model;

        /// <summary>
        /// Shared by every Fence, so numbering runs across all fences rather than per instance.
        /// </summary>
        private static long _destructionSequence;
        public UnityEvent<Transform>
            OnFenceDestroyed = new UnityEvent<Transform>(),
            OnFenceRestored = new UnityEvent<Transform>();

        /// <summary>
        /// Reusable result buffers for the physics queries in TryRestore and CanMovePlayerRight, so
        /// those per-frame checks do not allocate new lists.
        /// </summary>
        private readonly List<Collider2D> _occupants = new List<Collider2D>();
        private readonly List<Collider2D> _clearance = new List<Collider2D>();
        private readonly List<RaycastHit2D> _pushHits = new List<RaycastHit2D>();
        private readonly List<Player> _playersToMove = new List<Player>();
        private readonly List<Vector2> _playerMoves = new List<Vector2>();

        public RuntimeNavMesh2D Navigation => navigation;
        public void SetNavigation(RuntimeNavMesh2D value) => navigation = value;

        /// <summary>
        /// Moves the point into the fence's local space, clamps it to the box collider's rectangle
        /// there, and maps it back, so rotation and scale are respected. A point already inside the
        /// box comes back unchanged.
        /// </summary>
        public Vector2 ClosestRepairPoint(Vector2 from)
        {
            var box = (BoxCollider2D)Body;
            var point = (Vector2)transform.InverseTransformPoint(from);
            var lower = box.offset - box.size * 0.5f;
            var upper = box.offset + box.size * 0.5f;
            return transform.TransformPoint(new Vector2(
                Mathf.Clamp(point.x, lower.x, upper.x),
                Mathf.Clamp(point.y, lower.y, upper.y)));
        }

        /// <summary>
        /// World-space axis-aligned box around the four transformed corners of the collider;
        /// starting from a zero-size box at the centre and encapsulating each corner keeps it
        /// correct when the fence is rotated.
        /// </summary>
        public Bounds RepairBounds
        {
            get
            {
                var box = (BoxCollider2D)Body;
                var bounds = new Bounds(transform.TransformPoint(box.offset), Vector3.zero);
                for (var x = -1; x <= 1; x += 2)
                    for (var y = -1; y <= 1; y += 2)
                        bounds.Encapsulate(transform.TransformPoint(box.offset + Vector2.Scale(box.size * 0.5f, new Vector2(x, y))));
                return bounds;
            }
        }

        public void Repair(int amount)
        {
            if (Model == null || amount <= 0)
                return;
            // Caps healing at the missing health: with MaxHealth 30, Health 25 and amount 10, only
            // 5 is added.
            var repaired = Mathf.Min(amount, Model.MaxHealth - Model.Health);
            if (repaired > 0)
            {
                Model.SetHealth(Model.Health + repaired);
                UpdateDamageSprite();
                MusicSystem.PlaySfx(SoundId.FenceRepaired);
            }
            // Runs even when nothing was healed, so repairing an already full broken fence still
            // attempts to stand it up.
            TryRestore();
        }

        /// <summary>
        /// Polling lets a restore that was blocked by a zombie or a player complete on a later
        /// frame without another repair.
        /// </summary>
        private void Update() => TryRestore();

        private void TryRestore()
        {
            if (!IsDestroyed || Model == null || Model.Health < Model.MaxHealth)
                return;

            var box = (BoxCollider2D)Body;
            var checkSize = Vector2.Scale(box.size, new Vector2(Mathf.Abs(transform.lossyScale.x), Mathf.Abs(transform.lossyScale.y)));
            var contactFilter = new ContactFilter2D { useTriggers = false };
            // Box matches the collider's world size and rotation, grown by 0.04 so bodies just
            // touching the edge also count as occupants.
            Physics2D.OverlapBox(transform.TransformPoint(box.offset), checkSize + Vector2.one * 0.04f, transform.eulerAngles.z, contactFilter, _occupants);
            _playersToMove.Clear();
            _playerMoves.Clear();
            foreach (var occupant in _occupants)
            {
                // Skips the fence's own colliders.
                if (occupant.transform.IsChildOf(transform))
                    continue;
                // Any zombie inside the footprint cancels this attempt; Update retries next frame.
                if (occupant.GetComponentInParent<Zombie.Zombie>() != null)
                    return;
                var player = occupant.GetComponentInParent<Player>();
                if (player != null && !_playersToMove.Contains(player))
                    _playersToMove.Add(player);
            }

            // All players are checked before any of them is moved, so a single blocked player
            // leaves everyone where they were and the fence stays down.
            foreach (var player in _playersToMove)
            {
                if (!CanMovePlayerRight(player, out var displacement))
                    return;
                _playerMoves.Add(displacement);
            }
            for (var i = 0; i < _playersToMove.Count; i++)
            {
                var player = _playersToMove[i];
                var body = player.GetComponent<Rigidbody2D>();
                if (body != null)
                {
                    body.position += _playerMoves[i];
                    // Clears velocity so the player's existing motion does not carry them back
                    // into the fence once it reappears.
                    body.linearVelocity = Vector2.zero;
                }
                else
                    player.transform.position += (Vector3)_playerMoves[i];
            }
            if (_playersToMove.Count > 0)
                Physics2D.SyncTransforms();

            IsDestroyed = false;
            DestructionOrder = 0;
            LastAttacker = null;
            // Lets the navmesh treat the section as blocking again once the rebuild below runs.
            foreach (var modifier in GetComponentsInChildren<NavMeshModifier>(true))
                modifier.ignoreFromBuild = false;
            SetVisible(true);
            if (_sprite != null)
                FenceBreakParticles.Play(_sprite.bounds, _sprite.sortingOrder + 1, dustOnly: true);
            navigation?.RequestRebuild();
            OnFenceRestored?.Invoke(transform);
        }

        /// <summary>
        /// Finds how far right the player's solid colliders must move to clear the fence, and
        /// succeeds only if every one of them can sweep that distance and fit at the destination.
        /// </summary>
        private bool CanMovePlayerRight(Player occupant, out Vector2 displacement)
        {
            var bodies = occupant.GetComponentsInChildren<Collider2D>();
            var playerMinimumX = float.PositiveInfinity;
            foreach (var body in bodies)
                if (body.enabled && !body.isTrigger)
                    playerMinimumX = Mathf.Min(playerMinimumX, body.bounds.min.x);

            // Clears the right edge of RepairBounds by 0.06: with a bounds max x of 5 and a
            // player's leftmost solid edge at 4.5, the player moves 0.56. A player already clear
            // gets zero.
            displacement = Vector2.right * Mathf.Max(0f, RepairBounds.max.x + 0.06f - playerMinimumX);
            // A player with no enabled solid collider gives no edge to measure, so the restore
            // waits.
            if (float.IsInfinity(playerMinimumX))
                return false;

            var contactFilter = new ContactFilter2D { useTriggers = false };
            foreach (var body in bodies)
            {
                if (!body.enabled || body.isTrigger)
                    continue;
                // A hit counts only when its normal faces against the push; contacts whose normals
                // do not oppose the move do not block it.
                body.Cast(Vector2.right, contactFilter, _pushHits, displacement.x, true);
                foreach (var hit in _pushHits)
                    if (BlocksPlayerPush(hit.collider, occupant) && Vector2.Dot(hit.normal, Vector2.right) < 0f)
                        return false;

                // The destination check uses axis-aligned collider bounds with no rotation.
                Physics2D.OverlapBox((Vector2)body.bounds.center + displacement, body.bounds.size, 0f, contactFilter, _clearance);
                foreach (var blocker in _clearance)
                    if (BlocksPlayerPush(blocker, occupant))
                        return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false for colliders of the fence itself or of the player being pushed.
        /// </summary>
        private bool BlocksPlayerPush(Collider2D collider, Player occupant)
        {
            if (collider.transform.IsChildOf(transform) || collider.transform.IsChildOf(occupant.transform))
                return false;
            var navigationBlocker = collider.GetComponent<NavMeshModifier>();
            // Only a collider whose NavMeshModifier overrides its area to index 0 lets the player
            // through; a collider with no modifier, or one that does not override the area, still
            // blocks.
            return navigationBlocker == null || !navigationBlocker.overrideArea || navigationBlocker.area != 0;
        }

        /// <summary>Nearest clear approach point at the given distance from the fence.</summary>
        public Vector2 AttackPosition(Vector2 from, float clearance)
        {
            // When from is inside or on the collider, the closest point equals from and gives no
            // direction, so the fence's centre and then a fixed leftward direction serve as
            // fallbacks.
            var point = Body.ClosestPoint(from);
            var direction = from - point;
            if (direction.sqrMagnitude < 0.0001f)
                direction = from - (Vector2)transform.position;
            if (direction.sqrMagnitude < 0.0001f)
                direction = Vector2.left;
            return point + direction.normalized * clearance;
        }

        /// <summary>
        /// Runs when the component is added or reset in the editor. It marks the section for
        /// NavMeshModifier area 1, which is Unity's built-in Not Walkable area, and makes the
        /// collider solid.
        /// </summary>
        private void Reset()
        {
            var modifier = GetComponent<NavMeshModifier>();
            modifier.overrideArea = true;
            modifier.area = 1;
            GetComponent<BoxCollider2D>().isTrigger = false;
        }

        private void Awake()
        {
            if (TryGetComponent(out _sprite))
            {
                _intactSprite = _sprite.sprite;
                // Lower fences draw in front: a fence at y = 2.3 gets sorting order -23.
                _sprite.sortingOrder = Mathf.RoundToInt(-transform.position.y * 10f);
            }
            Initialize(health);
        }

        public void Initialize(int initialHealth)
        {
            // Detaches DestroyFence from any previous model before it is replaced.
            Unsubscribe();
            Model = new FenceModel
            {
                MaxHealth = Mathf.Max(1, initialHealth),
                Health = Mathf.Max(1, initialHealth)
            };
            // A broken fence stands again below, so the navmesh must close its gap.
            if (IsDestroyed) navigation?.RequestRebuild();
            IsDestroyed = false;
            DestructionOrder = 0;
            LastAttacker = null;
            // Recreates the collider and modifier if they were removed, then reapplies the same
            // blocking setup as Reset.
            if (GetComponent<BoxCollider2D>() == null) gameObject.AddComponent<BoxCollider2D>();
            Body.isTrigger = false;
            var modifier = GetComponent<NavMeshModifier>();
            if (modifier == null) modifier = gameObject.AddComponent<NavMeshModifier>();
            modifier.overrideArea = true;
            modifier.area = 1;
            foreach (var childModifier in GetComponentsInChildren<NavMeshModifier>(true))
                childModifier.ignoreFromBuild = false;
            // Called after the new model exists, so DestroyFence listens to it and not the old
            // one.
            Subscribe();
            UpdateDamageSprite();
            SetVisible(true);
        }

        /// <summary>Applies zombie damage and reveals the two-stage damage sprite.</summary>
        public void ApplyDamage(int damage, Zombie.Zombie attacker)
        {
            if (IsDestroyed || Model == null || Model.Health <= 0 || damage <= 0)
                return;
            // Model is a public field and can be replaced from outside, so the listener is
            // re-attached to whichever model is current before damage is applied.
            Subscribe();
            LastAttacker = attacker;
            Model.Damage(damage);
            // IsDestroyed is set only by DestroyFence. If it is now true, the break sound has
            // already played, so the hit sound and sprite change are skipped.
            if (IsDestroyed)
                return;
            UpdateDamageSprite();
            // The timer is static, so all fences together play at most one hit sound every 0.14
            // seconds.
            if (Time.time < nextFenceHitSound)
                return;
            nextFenceHitSound = Time.time + 0.14f;
            MusicSystem.PlaySfx(DamageStage == 2 ? SoundId.FenceCrackedHit
                : DamageStage == 1 ? SoundId.FenceStrainedHit : SoundId.WeaponStrike);
        }

        private static float nextFenceHitSound;

        /// <summary>
        /// Maps the remaining health fraction to 0, 1 or 2. With MaxHealth 30: at Health 30,
        /// ceil(3.0) = 3 gives 0; at 20, ceil(2.0) = 2 gives 1; at 10, ceil(1.0) = 1 gives 2; at 0
        /// the value 3 is clamped to 2.
        /// </summary>
        private int DamageStage => Mathf.Clamp(3 - Mathf.CeilToInt(3f * Model.Health / Model.MaxHealth), 0, 2);

        private void UpdateDamageSprite()
        {
            if (_sprite == null)
                return;
            _sprite.sprite = DamageStage == 2 && splinteredSprite != null ? splinteredSprite
                : DamageStage == 1 && crackedSprite != null ? crackedSprite : _intactSprite;
        }

        /// <summary>
        /// The model that currently holds the DestroyFence listener, tracked so the listener is
        /// never added twice.
        /// </summary>
        private FenceModel _subscribedModel;

        private void Subscribe()
        {
            if (_subscribedModel == Model)
                return;
            Unsubscribe();
            _subscribedModel = Model;
            if (_subscribedModel != null)
                _subscribedModel.DeathEvent.AddListener(DestroyFence);
        }

        private void Unsubscribe()
        {
            if (_subscribedModel != null)
                _subscribedModel.DeathEvent.RemoveListener(DestroyFence);
            _subscribedModel = null;
        }

        /// <summary>
        /// Breaks the section: the sound plays, it is numbered in destruction order, and particles
        /// spawn from the sprite bounds before the renderers are hidden. Its navmesh modifiers are
        /// excluded and a rebuild is requested so paths can pass through.
        /// </summary>
        private void DestroyFence()
        {
            if (IsDestroyed)
                return;

            MusicSystem.PlaySfx(SoundId.FenceBreak);
            IsDestroyed = true;
            DestructionOrder = ++_destructionSequence;
            if (_sprite != null)
                FenceBreakParticles.Play(_sprite.bounds, _sprite.sortingOrder + 1);
            SetVisible(false);
            foreach (var modifier in GetComponentsInChildren<NavMeshModifier>(true))
                modifier.ignoreFromBuild = true;
            if (navigation != null)
                navigation.RequestRebuild();
            OnFenceDestroyed?.Invoke(transform);
        }

        /// <summary>
        /// Toggles the renderers and 2D colliders on this object and its active children together,
        /// so a broken fence neither draws nor blocks.
        /// </summary>
        private void SetVisible(bool visible)
        {
            foreach (var renderer in GetComponentsInChildren<Renderer>())
                renderer.enabled = visible;
            foreach (var collider in GetComponentsInChildren<Collider2D>())
                collider.enabled = visible;
        }

        /// <summary>
        /// Removes the listener so the model's death event no longer calls into a destroyed fence.
        /// </summary>
        private void OnDestroy()
        {
            Unsubscribe();
        }
    }

    /// <summary>
    /// Small wooden fragments emitted when a fence section breaks.  The
    /// particles are generated at runtime so the effect does not require
    /// additional serialized particle components or material references.
    /// </summary>
    public sealed class FenceBreakParticles : MonoBehaviour
    {
        /// <summary>
        /// Runtime material owned by this effect; it is destroyed together with the effect object.
        /// </summary>
        private Material material;

        /// <summary>
        /// Creates a self-contained effect object at the centre of the bounds. Nothing is spawned
        /// if the Sprites/Default shader cannot be found.
        /// </summary>
        public static void Play(Bounds bounds, int sortingOrder, bool dustOnly = false)
        {
            var shader = Shader.Find("Sprites/Default");
            if (shader == null)
                return;

            var effect = new GameObject(dustOnly ? "Fence restore dust" : "Fence break particles");
            effect.transform.position = bounds.center;
            // The object stays inactive while the particle system is set up, so the new system is
            // not already playing when its duration and looping are changed, which Unity does not
            // allow on a playing system.
            effect.SetActive(false);
            var script = effect.AddComponent<FenceBreakParticles>();
            script.material = new Material(shader);

            var particles = effect.AddComponent<ParticleSystem>();
            var renderer = effect.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = script.material;
            renderer.sortingOrder = sortingOrder;

            var main = particles.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 0.65f;
            main.gravityModifier = dustOnly ? 0.08f : 0.4f;
            // The Destroy stop action removes the object once the system finishes, which in turn
            // triggers OnDestroy and frees the material.
            main.stopAction = ParticleSystemStopAction.Destroy;

            var emission = particles.emission;
            // With emission off, the only particles are the ones created by the explicit Emit
            // calls below.
            emission.enabled = false;

            var colorOverLifetime = particles.colorOverLifetime;
            colorOverLifetime.enabled = true;
            var gradient = new Gradient();
            // Colours stay white so the per-particle colours come through. Alpha holds at full
            // until 14% of a particle's lifetime for restore dust, or 55% for break fragments,
            // then fades to zero.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] {
                    new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, dustOnly ? 0.14f : 0.55f), new GradientAlphaKey(0f, 1f)
                });
            colorOverLifetime.color = gradient;

            effect.SetActive(true);
            particles.Play();
            // Restore dust emits 20 particles; a break emits 18 fragments plus 10 dust puffs.
            if (dustOnly)
                EmitRestoreDust(particles, bounds.extents);
            else
            {
                Emit(particles, bounds.extents, 18, false);
                Emit(particles, bounds.extents, 10, true);
            }
        }

        /// <summary>
        /// Emits 10 puffs on each side near the bottom of the bounds, each moving outward from the
        /// centre on its own side with a slight upward lift. Positions are offsets from the
        /// effect's centre under the default local simulation space.
        /// </summary>
        private static void EmitRestoreDust(ParticleSystem particles, Vector3 extents)
        {
            var brown = new Color32(138, 113, 91, 150);
            var lightBrown = new Color32(192, 165, 130, 175);
            for (var side = -1; side <= 1; side += 2)
                for (var i = 0; i < 10; i++)
                    particles.Emit(new ParticleSystem.EmitParams {
                        position = new Vector3(side * Random.Range(0.07f, 0.68f) * extents.x,
                            -extents.y * Random.Range(0.78f, 0.96f), 0f),
                        velocity = new Vector3(side * Random.Range(1.3f, 2.8f), Random.Range(0.18f, 0.6f), 0f),
                        startLifetime = Random.Range(0.24f, 0.42f), startSize = Random.Range(0.14f, 0.26f),
                        startColor = Color.Lerp(brown, lightBrown, Random.value)
                    }, 1);
        }

        /// <summary>
        /// Fragments spread across 65% of the width and 70% of the height and fly up faster. Dust
        /// starts at 75% of the way down, rises more slowly, and uses smaller, more transparent
        /// particles.
        /// </summary>
        private static void Emit(ParticleSystem particles, Vector3 extents, int count, bool dust)
        {
            var brown = dust ? new Color32(108, 91, 71, 95) : new Color32(68, 45, 30, 255);
            var lightBrown = dust ? new Color32(157, 132, 103, 115) : new Color32(175, 125, 76, 255);
            for (var i = 0; i < count; i++)
                particles.Emit(new ParticleSystem.EmitParams {
                    position = new Vector3(Random.Range(-extents.x, extents.x) * 0.65f,
                        dust ? -extents.y * 0.75f : Random.Range(-extents.y, extents.y) * 0.7f, 0f),
                    velocity = new Vector3(Random.Range(-2f, 2f), dust ? Random.Range(1.2f, 1.8f) : Random.Range(1.5f, 3.8f), 0f),
                    startLifetime = Random.Range(0.28f, 0.62f),
                    startSize = dust ? Random.Range(0.12f, 0.22f) : Random.Range(0.075f, 0.16f),
                    startColor = Color.Lerp(brown, lightBrown, Random.value)
                }, 1);
        }

        /// <summary>
        /// Frees the runtime material, which is otherwise not cleaned up when the effect object is
        /// destroyed.
        /// </summary>
        private void OnDestroy()
        {
            Destroy(material);
        }
    }
}
