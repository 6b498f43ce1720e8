// Stands in for Unity's Input System package: a named set of actions.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Holds a named map's actions in adding order; AddBinding throws unless its named action was
    /// added first.
    /// </summary>
    public sealed class InputActionMap
    {
        private readonly List<InputAction> _actions = new List<InputAction>();

        public InputActionMap(string name)
        {
            this.name = name;
        }

        public string name { get; }
        public InputActionAsset asset { get; internal set; }
        public ReadOnlyArray<InputAction> actions => new ReadOnlyArray<InputAction>(_actions.ToArray());
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(_actions.SelectMany(a => a._bindings).ToArray());
        /// <summary>True while any of its actions is enabled.</summary>
        public bool enabled => _actions.Any(a => a.enabled);

        /// <summary>
        /// Type is ignored here, unlike Unity, where the new action gets that type.
        /// </summary>
        public InputAction AddAction(string name, InputActionType type)
        {
            InputAction action = new InputAction(name) { actionMap = this };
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

        /// <summary>Finds by name, case-insensitive.</summary>
        public InputAction FindAction(string name)
        {
            return _actions.Find(a => string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));
        }

        public void Enable()
        {
            foreach (InputAction action in _actions.ToArray()) action.Enable();
        }

        public override string ToString() => name;
    }
}
