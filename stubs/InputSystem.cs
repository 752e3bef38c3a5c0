// Stand-in for the Input System package: action assets, maps and actions with "2DVector"
// composites over "<Keyboard>/key" paths, read from the keys the host holds (Engine.HeldKeys).
// Not the package: a plain replacement with the members the scripts call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public class InputActionAsset : ScriptableObject
    {
        [SerializeField] private List<InputActionMap> maps = new();

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false) =>
            maps.FirstOrDefault(m => m.name == nameOrId)
            ?? (throwIfNotFound ? throw new ArgumentException($"Cannot find action map '{nameOrId}'") : null);
    }

    [Serializable]
    public class InputActionMap : IDisposable
    {
        [SerializeField] private string mapName;
        [SerializeField] private List<InputAction> actions = new();

        public InputActionMap() { }
        public InputActionMap(string name) => mapName = name;

        public string name => mapName;
        public bool enabled { get; private set; }

        public InputAction AddAction(string name, InputActionType type)
        {
            var action = new InputAction(name, type) { map = this };
            actions.Add(action);
            return action;
        }

        public InputAction FindAction(string nameOrId, bool throwIfNotFound = false) =>
            actions.FirstOrDefault(a => a.name == nameOrId)
            ?? (throwIfNotFound ? throw new ArgumentException($"Cannot find action '{nameOrId}'") : null);

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Dispose() => enabled = false;
    }

    [Serializable]
    public class InputAction
    {
        [SerializeField] private string actionName;
        [SerializeField] private InputActionType actionType;
        [SerializeField] private List<(string part, string path)> parts = new();
        [SerializeField] internal InputActionMap map;

        public InputAction() { }
        public InputAction(string name, InputActionType type)
        {
            actionName = name;
            actionType = type;
        }

        public string name => actionName;
        public string expectedControlType { get; set; }

        /// <summary>
        /// The composite name is ignored, so every composite here reads as a 2DVector, unlike the
        /// package, which builds the composite it names.
        /// </summary>
        public CompositeSyntax AddCompositeBinding(string composite) => new(this);

        /// <summary>A "2DVector" composite: Right minus Left, Up minus Down; zero while disabled.</summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            // Any TValue other than Vector2 gives default here, whereas the package throws when
            // the value type does not match the control.
            if (map == null || !map.enabled || typeof(TValue) != typeof(Vector2)) return default;
            float Held(string part) => parts.Any(p => p.part == part && Engine.HeldKeys.Contains(p.path.Substring(p.path.LastIndexOf('/') + 1))) ? 1f : 0f;
            object value = new Vector2(Held("Right") - Held("Left"), Held("Up") - Held("Down"));
            return (TValue)value;
        }

        public readonly struct CompositeSyntax
        {
            private readonly InputAction _action;
            internal CompositeSyntax(InputAction action) => _action = action;

            public CompositeSyntax With(string part, string path)
            {
                _action.parts.Add((part, path));
                return this;
            }
        }
    }
}
