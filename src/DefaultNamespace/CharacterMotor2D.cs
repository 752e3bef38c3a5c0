/*
 * Moves a kinematic 2D body by sweeping its collider along a requested displacement against the
 * obstacle layers. Each sweep stops a small skin distance short of the nearest hit that faces
 * against the motion, then removes the part of the remaining motion that points into that surface,
 * for up to three passes. Colliders that stopped a pass in the latest non-trivial Move are
 * remembered, so IsBlockedBy can report touching them. TryGetApproachDirection reuses the same
 * sweep to check whether anything else stands between the body and a target. LateUpdate pins the
 * transform's z to a fixed plane.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DefaultNamespace
{
    // Every walking character uses this Rigidbody2D contact sweep
    // instead of relying on physics depenetration.
    [RequireComponent(typeof(Rigidbody2D), typeof(BoxCollider2D))]
    public class CharacterMotor2D : MonoBehaviour
    {
        [Tooltip("Solid walls/fences only; exclude floor and characters.")]
        [SerializeField]
        private LayerMask obstacleLayers;

        [SerializeField]
        private float movementPlaneZ;

        private Rigidbody2D _body;
        private Collider2D _collider;
        /// <summary>
        /// Shared result buffer for every cast in this class; Cast fills at most 16 entries, so any
        /// hits beyond that are not seen.
        /// </summary>
        private readonly RaycastHit2D[] _hits = new RaycastHit2D[16];
        private readonly List<Collider2D> _blockingContacts = new(3);
        /// <summary>
        /// Gap kept between this collider and obstacles. Casts reach Skin further than the move, so
        /// a wall just past the end point is still found.
        /// </summary>
        private const float Skin = 0.015f;

        public LayerMask ObstacleLayers
        {
            get => obstacleLayers;
            set => obstacleLayers = value;
        }

        private void Awake()
        {
            _body = GetComponent<Rigidbody2D>();
            _collider = GetComponent<BoxCollider2D>();
            // A kinematic body with zero gravity is not pushed by physics, so its position changes
            // only through Move.
            _body.bodyType = RigidbodyType2D.Kinematic;
            _body.gravityScale = 0f;
            _body.constraints = RigidbodyConstraints2D.FreezeRotation;
            _collider.isTrigger = false;
        }

        // Cast the collider in the intended XY direction. Any blocked
        // component is removed immediately so diagonal movement still slides.
        public void Move(Vector2 displacement)
        {
            // Sets up the fields if Move is called before Awake has run.
            if (_body == null) Awake();
            // Moves shorter than 0.001 units return here, before the clear below, so the contacts
            // from the previous Move are kept.
            if (displacement.sqrMagnitude <= 0.000001f) return;
            _blockingContacts.Clear();

            var filter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = obstacleLayers,
                useTriggers = false
            };

            // Each pass can stop at one surface and slide along it. A corner formed by two walls
            // needs two passes.
            for (int pass = 0; pass < 3 && displacement.sqrMagnitude > 0.000001f; pass++)
            {
                float distance = displacement.magnitude;
                Vector2 direction = displacement / distance;
                int count = _collider.Cast(direction, filter, _hits, distance + Skin);
                float move = distance;
                Vector2 normal = Vector2.zero;
                Collider2D blocker = null;
                for (int i = 0; i < count; i++)
                {
                    // Hits whose normal does not oppose the motion (dot >= 0) are ignored, such as
                    // a surface the body is moving away from or along.
                    if (Vector2.Dot(direction, _hits[i].normal) >= 0f) continue;
                    // Example: a remaining distance of 0.5 with a hit at 0.2 allows 0.185. A hit
                    // already within Skin allows 0.
                    float allowed = Mathf.Max(0f, _hits[i].distance - Skin);
                    if (allowed < move)
                    {
                        move = allowed;
                        normal = _hits[i].normal;
                        blocker = _hits[i].collider;
                    }
                }

                if (blocker != null) _blockingContacts.Add(blocker);
                _body.position += direction * move;
                displacement -= direction * move;
                // With no blocking hit, the full distance was covered and nothing is left to
                // slide.
                if (normal == Vector2.zero) break;
                // Min(0, dot) removes only motion pointing into the surface. Example: remaining
                // (0.3, 0.3) against normal (-1, 0) gives dot -0.3, so the remainder becomes (0,
                // 0.3) and the body slides vertically.
                displacement -= normal * Mathf.Min(0f, Vector2.Dot(displacement, normal));
            }
        }

        // Touch contact is sufficient: the motor stays separated, while the
        // target counts as blocking once that contact is confirmed.
        public bool IsBlockedBy(Collider2D target)
        {
            // The target counts only if it stopped a pass in the most recent Move and both
            // colliders are enabled and active.
            if (_collider == null || !_collider.enabled || target == null ||
                !target.enabled || !target.gameObject.activeInHierarchy ||
                !_blockingContacts.Contains(target)) return false;

            var contact = _collider.Distance(target);
            // The 0.02 tolerance is slightly larger than Skin, so a body parked one skin away
            // still counts as touching.
            return contact.isValid && contact.distance <= 0.02f;
        }

        // Gives the direction toward an obstacle-layer target within reach,
        // unless another obstacle lies in the way.
        public bool TryGetApproachDirection(Collider2D target, float maxDistance, out Vector2 direction)
        {
            direction = Vector2.zero;
            if (_collider == null) Awake();
            // The target must be solid and on a layer included in obstacleLayers; the shift builds
            // the bit for its layer.
            if (target == null || !target.enabled || target.isTrigger ||
                ((obstacleLayers.value & (1 << target.gameObject.layer)) == 0)) return false;

            var contact = _collider.Distance(target);
            if (!contact.isValid || contact.distance > maxDistance) return false;
            direction = (contact.pointB - contact.pointA).normalized;
            // When the colliders overlap or their closest points coincide, that vector has no
            // usable direction, so the direction toward the target's bounds centre is used
            // instead.
            if (contact.distance <= 0f || direction.sqrMagnitude < 0.001f)
                direction = ((Vector2)target.bounds.center - _body.position).normalized;

            var filter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = obstacleLayers,
                useTriggers = false
            };
            // Sweeps as far as the gap to the target plus Skin. Any other collider that faces
            // against the direction within that reach blocks the approach.
            int count = _collider.Cast(direction, filter, _hits,
                Mathf.Max(0f, contact.distance) + Skin);
            for (int i = 0; i < count; i++)
            {
                if (_hits[i].collider != target && Vector2.Dot(direction, _hits[i].normal) < 0f)
                    return false;
            }
            return true;
        }

        private void LateUpdate()
        {
            Vector3 position = transform.position;
            // Runs after the other updates each frame so the render depth stays at movementPlaneZ,
            // since 2D physics ignores z.
            position.z = movementPlaneZ;
            transform.position = position;
        }

        private void OnDisable() => _blockingContacts.Clear();
    }
}
