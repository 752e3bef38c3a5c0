/*
 * Lets the player hammer a damaged fence back to health and draws a small world-space health bar
 * with a swinging hammer above it. Every enabled instance joins a shared static list, and in each
 * frame the first instance to run Update for a player scans that list. It picks the nearest
 * damaged fence within reach whose path from the player isn't crossed by another standing fence,
 * and caches that choice on the player for the rest of the frame. Only the chosen instance
 * strikes, and the strike cooldown lives on the player, so one timer paces all fences. LateUpdate
 * then drives the bar and hammer from the fence model's health and the last strike time.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DefaultNamespace
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Fence))]
    public class FenceRepair : MonoBehaviour
    {
        /// <summary>
        /// Filled in by ResolvePlayer when unassigned; SelectTarget skips any instance whose
        /// resolved player differs from the one being served.
        /// </summary>
        [SerializeField] private Player player;
        [SerializeField, Min(0.1f)] private float repairRadius = 1.4f;
        [SerializeField, Min(1)] private int healthPerStrike = 5;
        /// <summary>
        /// Written onto the player's shared cooldown, so the interval of whichever fence was struck
        /// sets the wait before the next strike on any fence.
        /// </summary>
        [SerializeField, Min(0.1f)] private float strikeInterval = 0.5f;
        [SerializeField, Min(1f)] private float hammerScale = 2f;

        private Fence _fence;
        private SpriteRenderer _fenceSprite;
        private GameObject _ui;
        private RectTransform _fill, _hammer;
        private Image _fillImage;
        /// <summary>
        /// Full fill width in canvas units; LateUpdate scales it by the displayed fraction, so 0.5
        /// gives 34.
        /// </summary>
        private const float FillWidth = 68f;
        private const float HammerSwingDuration = 0.28f;
        /// <summary>
        /// SmoothDamp's velocity state for the displayed fraction; reset to zero whenever the bar
        /// hides.
        /// </summary>
        private float _healthVelocity;
        /// <summary>
        /// Time before which ResolvePlayer won't search the scene again.
        /// </summary>
        private float _nextPlayerSearch;
        private float _displayedHealth = 1f;
        /// <summary>
        /// Starts far in the past so the swing test in LateUpdate is false until a real strike
        /// happens.
        /// </summary>
        private float _lastStrike = -10f;
        private static readonly Color32 LowHealth = new(164, 85, 65, 255);
        private static readonly Color32 HighHealth = new(146, 153, 101, 255);
        /// <summary>
        /// Shared by all instances: OnEnable adds, OnDisable removes, and SelectTarget scans it.
        /// </summary>
        private static readonly List<FenceRepair> ActiveRepairs = new();
        /// <summary>
        /// Reused buffer for Linecast hits, avoiding a new list per check.
        /// </summary>
        private readonly List<RaycastHit2D> _repairHits = new();
        /// <summary>
        /// Empties the static list when play starts, so entries from an earlier session can't
        /// linger when the domain isn't reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRegistry() => ActiveRepairs.Clear();

        public bool IsRepairing { get; private set; }
        public bool HealthBarVisible => _ui != null && _ui.activeSelf;

        private void Awake()
        {
            _fence = GetComponent<Fence>();
            // The sprite is optional; without it LateUpdate places the bar using the fence's
            // repair bounds.
            TryGetComponent(out _fenceSprite);
            CreateUI();
        }

        private void OnEnable() => ActiveRepairs.Add(this);

        private void ResolvePlayer()
        {
            // Searches at most once per second while no player is known.
            if (player == null && Time.time >= _nextPlayerSearch)
            {
                _nextPlayerSearch = Time.time + 1f;
                player = Object.FindFirstObjectByType<Player>();
            }
        }

        private FenceRepair SelectTarget()
        {
            // Another instance already chose this frame, so every later caller reuses that result
            // instead of rescanning.
            if (player.RepairSelectionFrame == Time.frameCount)
                return player.RepairTarget;

            player.RepairSelectionFrame = Time.frameCount;
            player.RepairTarget = null;
            var closestDistance = float.PositiveInfinity;
            foreach (var candidate in ActiveRepairs)
            {
                if (candidate == null || !candidate.isActiveAndEnabled) continue;
                candidate.ResolvePlayer();
                // Skips fences tied to a different player, fences with no model, and fences
                // already at full health.
                if (candidate.player != player || candidate._fence.Model == null ||
                    candidate._fence.Model.Health >= candidate._fence.Model.MaxHealth)
                    continue;

                var origin = (Vector2)player.transform.position;
                var repairPoint = candidate._fence.ClosestRepairPoint(origin);
                var distance = Vector2.Distance(origin, repairPoint);
                // Equal distances pass through to the tie-break below; farther, out-of-reach and
                // blocked fences are dropped.
                if (distance > candidate.repairRadius || distance > closestDistance ||
                    RepairPathBlocked(origin, repairPoint, candidate._fence))
                    continue;

                // On a tie the lower instance ID wins regardless of list order: with two fences
                // both 1.0 away and IDs -100 then -200, -100 is taken first, then -200 replaces it
                // because -200 <= -100; in the reverse order -100 fails that test.
                if (distance != closestDistance ||
                    player.RepairTarget == null ||
                    candidate.GetInstanceID() <= player.RepairTarget.GetInstanceID())
                {
                    closestDistance = distance;
                    player.RepairTarget = candidate;
                }
            }

            return player.RepairTarget;
        }

        /// <summary>
        /// True when the line from player to repair point hits a non-trigger collider of a
        /// different fence that isn't destroyed; the target's own colliders, other objects and
        /// destroyed fences don't block.
        /// </summary>
        private bool RepairPathBlocked(Vector2 origin, Vector2 repairPoint, Fence target)
        {
            var filter = new ContactFilter2D { useTriggers = false };
            Physics2D.Linecast(origin, repairPoint, filter, _repairHits);
            foreach (var hit in _repairHits)
            {
                var fence = hit.collider.GetComponentInParent<Fence>();
                if (fence != null && fence != target && !fence.IsDestroyed) return true;
            }
            return false;
        }

        private void Update()
        {
            ResolvePlayer();
            // Only the instance chosen this frame reports IsRepairing, so only it can strike.
            IsRepairing = player != null && player.isActiveAndEnabled && SelectTarget() == this;
            // The cooldown is read from the player, so moving to a new fence doesn't reset it.
            if (!IsRepairing || Time.time < player.NextFenceRepairAt) return;

            player.NextFenceRepairAt = Time.time + strikeInterval;
            _lastStrike = Time.time;
            _fence.Repair(healthPerStrike);
        }

        private void LateUpdate()
        {
            if (_ui == null || _fence.Model == null) return;

            var hammerSwinging = Time.time - _lastStrike < HammerSwingDuration;
            // For example 30 of 100 health gives 0.3; clamping keeps overheal or negative health
            // inside 0..1.
            var healthFraction = Mathf.Clamp01(_fence.Model.Health / (float)_fence.Model.MaxHealth);
            // Shown while damaged but above zero, and kept up for the swing that follows a strike
            // bringing it to full.
            var show = healthFraction > 0f && (healthFraction < 1f || hammerSwinging);
            _ui.SetActive(show);
            if (!show)
            {
                // Snaps the hidden bar to full or empty so it doesn't animate from a stale value
                // when shown again.
                _displayedHealth = _fence.Model.Health > 0 ? 1f : 0f;
                _healthVelocity = 0f;
                return;
            }

            var bounds = _fenceSprite != null && _fenceSprite.sprite != null
                ? _fenceSprite.bounds
                : _fence.RepairBounds;
            _ui.transform.position = new Vector3(bounds.center.x, bounds.max.y + 0.25f, transform.position.z);
            _displayedHealth = Mathf.SmoothDamp(_displayedHealth, healthFraction, ref _healthVelocity, 0.12f);
            _fill.sizeDelta = new(FillWidth * _displayedHealth, 5f);
            // While the fence reports destroyed the fill uses one fixed colour; otherwise it
            // blends from the low to the high colour by the displayed fraction.
            _fillImage.color = _fence.IsDestroyed ? new Color32(192, 145, 79, 255) : Color.Lerp(LowHealth, HighHealth, _displayedHealth);

            _hammer.gameObject.SetActive(IsRepairing || hammerSwinging);
            var swing = Mathf.Clamp01((Time.time - _lastStrike) / HammerSwingDuration);
            // Sin of 0..π rises 0→1→0, so the angle goes -55 to 30 at mid-swing and back to -55 at
            // 0.28 seconds, where it then rests.
            _hammer.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(-55f, 30f, Mathf.Sin(swing * Mathf.PI)));
        }

        private void CreateUI()
        {
            _ui = new GameObject(name + " Health", typeof(RectTransform), typeof(Canvas))
            {
                layer = 5
            };
            // Maps canvas units to world units, so the 78-wide outline spans about 1.17 world
            // units.
            _ui.transform.localScale = Vector3.one * 0.015f;
            var canvas = _ui.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 100;
            var root = (RectTransform)_ui.transform;
            root.sizeDelta = new(120f, 60f);
            AddImage("Outline", root, Vector2.zero, new Vector2(78f, 13f), new Color32(24, 24, 24, 255));
            AddImage("Frame", root, Vector2.zero, new Vector2(74f, 9f), new Color32(102, 86, 65, 255));
            AddImage("Track", root, Vector2.zero, new Vector2(70f, 7f), new Color32(44, 39, 34, 255));
            // With the left pivot and x of -34 the fill's left edge stays fixed and it grows to
            // the right, reaching 34 at full width inside the 70-wide track.
            _fill = AddImage("HP", root, new Vector2(-34f, 0f), new Vector2(FillWidth, 5f), HighHealth);
            _fill.pivot = new Vector2(0f, 0.5f);
            _fillImage = _fill.GetComponent<Image>();

            _hammer = new GameObject("Hammer", typeof(RectTransform)).GetComponent<RectTransform>();
            _hammer.SetParent(root, false);
            _hammer.localScale = Vector3.one * hammerScale;
            _hammer.anchoredPosition = new Vector2(0f, 13f);
            var ironOutline = new Color32(28, 27, 25, 255);
            AddImage("Handle Outline", _hammer, new Vector2(0f, 6f), new Vector2(6f, 12f), ironOutline);
            AddImage("Handle", _hammer, new Vector2(0f, 6f), new Vector2(2f, 8f), new Color32(151, 109, 67, 255));
            AddImage("Head Outline", _hammer, new Vector2(2f, 13f), new Vector2(16f, 8f), ironOutline);
            AddImage("Head", _hammer, new Vector2(2f, 13f), new Vector2(12f, 4f), new Color32(157, 159, 148, 255));
            // Stays hidden until LateUpdate decides to show it.
            _ui.SetActive(false);
        }

        /// <summary>
        /// Creates one coloured, non-raycast image child under the given parent and returns its
        /// rect so callers can adjust it.
        /// </summary>
        private static RectTransform AddImage(string label, RectTransform parent, Vector2 position, Vector2 size, Color color)
        {
            var gameObject = new GameObject(label, typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)gameObject.transform;
            rect.SetParent(parent, false);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            var image = gameObject.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return rect;
        }

        private void OnDisable()
        {
            ActiveRepairs.Remove(this);
            // Clears the player's cached choice and frame so another instance reselects in this
            // same frame.
            if (player != null && player.RepairTarget == this)
            {
                player.RepairTarget = null;
                player.RepairSelectionFrame = -1;
            }
            IsRepairing = false;
            // Negative infinity makes the swing test false even if this component is enabled again
            // soon after.
            _lastStrike = float.NegativeInfinity;
            if (_ui != null) _ui.SetActive(false);
        }

        private void OnDestroy()
        {
            // The bar is created as its own root object, not a child, so it must be destroyed
            // here.
            if (_ui != null) Destroy(_ui);
        }
    }
}
