/*
 * Picks one random sprite style per zombie and sets the SpriteRenderer's frame in every
 * LateUpdate. An attack or death strip plays once at framesPerSecond; when it runs past its last
 * frame it clears itself and then calls its stored callback. Otherwise the walk strip loops while
 * the transform has moved recently, and it rests on its first frame when the transform has not.
 * Motion is measured as the change in position between LateUpdates, and its horizontal sign flips
 * the sprite. Disabling drops a pending one-shot and its callback without calling it.
 */
using System;
using UnityEngine;

namespace Zombie
{
    /// <summary>Plays baked attack, walk and death strips.</summary>
    public sealed class ZombieAnimator : MonoBehaviour
    {
        [SerializeField]
        [Min(1f)]
        private float framesPerSecond = 12f;

        [SerializeField] private SpriteRenderer sprite;
        [SerializeField] private Style[] styles;

        private Style style;
        private Vector2 previousPosition;
        private float walkTime;
        private float lastMotionTime = float.NegativeInfinity;
        private float clipTime;
        private Sprite[] oneShot;
        private Action onComplete;

        public bool IsPlaying => oneShot != null;

        private void Awake()
        {
            // The style is fixed once here. The integer Random.Range excludes its upper bound, so
            // any element can be picked.
            style = styles[UnityEngine.Random.Range(0, styles.Length)];
            sprite.sprite = style.walk[0];
        }

        private void OnEnable()
        {
            previousPosition = transform.position;
            lastMotionTime = float.NegativeInfinity;
            walkTime = 0f;
        }

        private void OnDisable()
        {
            oneShot = null;
            onComplete = null;
        }

        public void PlayAttack(Vector2 target, Action impact)
        {
            Face(target.x - transform.position.x);
            Play(style.attack, impact);
        }

        public void PlayDeath(Action complete)
        {
            Play(style.death, complete);
        }

        public void CancelAttack()
        {
            // Only an attack in progress is cancelled; a death strip keeps playing and its
            // callback still fires.
            if (oneShot != style.attack)
            {
                return;
            }

            oneShot = null;
            onComplete = null;
            clipTime = 0f;
            sprite.sprite = style.walk[0];
        }

        private void Play(Sprite[] frames, Action complete)
        {
            oneShot = frames;
            onComplete = complete;
            clipTime = 0f;
            // Replaces any one-shot already playing; the earlier callback is dropped without being
            // called.
            sprite.sprite = frames[0];
        }

        private void LateUpdate()
        {
            Vector2 current = transform.position;
            Vector2 delta = current - previousPosition;
            // The stored position is updated even during one-shots, so motion during an attack is
            // not counted once walking resumes.
            previousPosition = current;

            if (IsPlaying)
            {
                clipTime += Time.deltaTime;
                int frame = Mathf.FloorToInt(clipTime * framesPerSecond);
                if (frame < oneShot.Length)
                {
                    sprite.sprite = oneShot[frame];
                    return;
                }

                // The callback is copied and the fields are cleared before it is called, so the
                // callback can start another one-shot without that one being wiped.
                Action complete = onComplete;
                oneShot = null;
                onComplete = null;
                complete?.Invoke();
                return;
            }

            if (delta.sqrMagnitude > 0.000001f)
            {
                lastMotionTime = Time.time;
                Face(delta.x);
            }

            // The walk counts as stopped after more than two fixed steps without motion (0.04 s
            // with a 0.02 s step). This bridges frames in which no physics step moved the body.
            if (Time.time - lastMotionTime > 2f * Time.fixedDeltaTime)
            {
                walkTime = 0f;
                sprite.sprite = style.walk[0];
                return;
            }

            // walkTime wraps over the strip's length in seconds; for example, 8 frames at 12 fps
            // loop every 0.667 s. Min guards against rounding at the wrap edge.
            walkTime = Mathf.Repeat(walkTime + Time.deltaTime, style.walk.Length / framesPerSecond);
            sprite.sprite = style.walk[Mathf.Min(Mathf.FloorToInt(walkTime * framesPerSecond), style.walk.Length - 1)];
        }

        private void Face(float horizontal)
        {
            // Near-zero horizontal motion keeps the current facing, so purely vertical moves do
            // not flip the sprite.
            if (Mathf.Abs(horizontal) > 0.001f)
            {
                sprite.flipX = horizontal < 0f;
            }
        }

        [Serializable]
        private struct Style
        {
            public Sprite[] attack;
            public Sprite[] walk;
            public Sprite[] death;
        }
    }
}
