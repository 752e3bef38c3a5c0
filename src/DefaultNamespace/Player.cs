/*
 * Runs the player character: it holds the health model, reads a Move vector from a copy of the
 * assigned input asset or from a built-in WASD binding, and moves through a CharacterMotor2D in
 * FixedUpdate. Subclasses that report external movement skip the motor and input, and the null
 * checks make FixedUpdate and OnEnable do nothing for them. It also holds the repair target, the
 * repair frame and the cooldown that FenceRepair instances share.
 */
using DefaultNamespace.Entity;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DefaultNamespace
{
    [DisallowMultipleComponent]
    public class Player : MonoBehaviour, IDamageable
    {
        [SerializeField, Min(0f)] private float speed = 4f;
        [SerializeField, Min(1)] private int health = 100;
        [Tooltip("Optional asset with Player/Move (Vector2). Leave empty for built-in WASD.")]
        [SerializeField] private InputActionAsset inputActions;

        /// <summary>
        /// A private copy of the asset, so enabling, disabling and destroying it leave the assigned
        /// asset untouched.
        /// </summary>
        private InputActionAsset _ownedActions;
        private InputActionMap _map;
        private InputAction _move;
        private CharacterMotor2D _motor;
        public Entity.Entity Model;
        internal FenceRepair RepairTarget;
        internal float NextFenceRepairAt;
        /// <summary>
        /// Frame in which RepairTarget was last chosen; -1 means no choice is cached.
        /// </summary>
        internal int RepairSelectionFrame = -1;

        protected virtual bool UsesExternalMovement => false;

        protected virtual void Awake()
        {
            Model = new Entity.Entity { MaxHealth = health, Health = health };
            if (UsesExternalMovement) return;
            _motor = GetComponent<CharacterMotor2D>();
            if (_motor == null) _motor = gameObject.AddComponent<CharacterMotor2D>();

            if (inputActions != null)
            {
                _ownedActions = Instantiate(inputActions);
                // Passing true makes these lookups throw if the asset lacks the Player map or the
                // Move action.
                _map = _ownedActions.FindActionMap("Player", true);
                _move = _map.FindAction("Move", true);
                return;
            }

            _map = new InputActionMap("Player");
            _move = _map.AddAction("Move", InputActionType.Value);
            _move.expectedControlType = "Vector2";
            _move.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w")
                .With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a")
                .With("Right", "<Keyboard>/d");
        }

        /// <summary>Only whole points reach the model.</summary>
        public void ApplyDamage(float damage) => Model?.Damage(Mathf.FloorToInt(damage));

        public void ConfigureObstacleLayers(LayerMask layers)
        {
            // Does nothing for players using external movement, since they have no motor.
            if (_motor != null) _motor.ObstacleLayers = layers;
        }

        protected virtual void OnEnable() => _map?.Enable();
        protected virtual void OnDisable() => _map?.Disable();

        protected virtual void FixedUpdate()
        {
            if (_motor != null && _move != null)
                _motor.Move(Vector2.ClampMagnitude(_move.ReadValue<Vector2>(), 1f) * (speed * Time.fixedDeltaTime));
        }

        protected virtual void OnDestroy()
        {
            _map?.Dispose();
            if (_ownedActions != null) Destroy(_ownedActions);
        }
    }
}
