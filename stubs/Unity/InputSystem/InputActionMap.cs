// Stands in for Unity's Input System package: a named set of actions.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public sealed class InputActionMap
    {
        private readonly List<InputAction> _actions = new List<InputAction>();

        public InputActionMap(string name = null)
        {
            this.name = name;
        }

        public string name { get; }
        public InputActionAsset asset { get; internal set; }
        public ReadOnlyArray<InputAction> actions => new ReadOnlyArray<InputAction>(_actions.ToArray());
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(_actions.SelectMany(a => a._bindings).ToArray());
        /// <summary>True while any of its actions is enabled.</summary>
        public bool enabled => _actions.Any(a => a.enabled);

        public InputAction AddAction(string name, InputActionType type = InputActionType.Value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("An action needs a name", nameof(name));
            if (FindAction(name) != null) throw new InvalidOperationException($"Map '{this.name}' already has an action '{name}'");
            InputAction action = new InputAction(name, type) { actionMap = this };
            _actions.Add(action);
            return action;
        }

        /// <summary>Adds the binding to the action that its action field names.</summary>
        public void AddBinding(InputBinding binding)
        {
            InputAction action = FindAction(binding.action);
            if (action == null) throw new ArgumentException($"Map '{name}' has no action '{binding.action}'", nameof(binding));
            action.AddBinding(binding);
        }

        /// <summary>Finds by name (case-insensitive), also "Map/Action" when the map part is this map.</summary>
        public InputAction FindAction(string name)
        {
            if (name == null) return null;
            int slash = name.IndexOf('/');
            if (slash >= 0)
            {
                if (!string.Equals(name.Substring(0, slash), this.name, StringComparison.OrdinalIgnoreCase)) return null;
                name = name.Substring(slash + 1);
            }
            return _actions.Find(a => string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));
        }

        public void Enable()
        {
            foreach (InputAction action in _actions.ToArray()) action.Enable();
        }

        public void Disable()
        {
            foreach (InputAction action in _actions.ToArray()) action.Disable();
        }

        public override string ToString() => name;
    }
}
