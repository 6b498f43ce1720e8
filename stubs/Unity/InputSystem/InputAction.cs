// Stands in for Unity's Input System package: an action, its bindings and its performed event.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value,
        Button,
        PassThrough
    }

    public enum InputActionChange
    {
        ActionEnabled,
        ActionDisabled,
        ActionPerformed,
        BoundControlsChanged
    }

    public sealed class InputAction
    {
        public struct CallbackContext
        {
            public InputAction action { get; internal set; }
            /// <summary>Path of the control that caused the callback.</summary>
            public string controlPath { get; internal set; }
        }

        internal readonly List<InputBinding> _bindings = new List<InputBinding>();
        private bool _enabled;

        public InputAction(string name = null, InputActionType type = InputActionType.Value)
        {
            this.name = name;
            this.type = type;
        }

        public string name { get; }
        public InputActionType type { get; }
        public Guid id { get; } = Guid.NewGuid();
        public InputActionMap actionMap { get; internal set; }
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(_bindings.ToArray());
        public bool enabled => _enabled;

        public event Action<CallbackContext> performed;

        public void Enable()
        {
            if (_enabled) return;
            _enabled = true;
            InputSystem.Register(this, true);
            InputSystem.RaiseChange(this, InputActionChange.ActionEnabled);
        }

        public void Disable()
        {
            if (!_enabled) return;
            _enabled = false;
            InputSystem.Register(this, false);
            InputSystem.RaiseChange(this, InputActionChange.ActionDisabled);
        }

        /// <summary>Adds a binding with a new id; returns it, so its id can be kept.</summary>
        public InputBinding AddBinding(string path, string interactions = null, string groups = null)
        {
            return AddBinding(new InputBinding { path = path, interactions = interactions, groups = groups });
        }

        internal InputBinding AddBinding(InputBinding binding)
        {
            if (binding.id == Guid.Empty) binding.id = Guid.NewGuid();
            binding.action = name;
            _bindings.Add(binding);
            return binding;
        }

        public int FindBindingById(string id)
        {
            if (!Guid.TryParse(id, out Guid guid)) return -1;
            return _bindings.FindIndex(b => b.id == guid);
        }

        internal void SetOverrides(int index, string path, string interactions, string processors)
        {
            InputBinding binding = _bindings[index];
            binding.overridePath = path;
            binding.overrideInteractions = interactions;
            binding.overrideProcessors = processors;
            _bindings[index] = binding;
        }

        internal void Perform(string controlPath)
        {
            InputSystem.RaiseChange(this, InputActionChange.ActionPerformed);
            try
            {
                performed?.Invoke(new CallbackContext { action = this, controlPath = controlPath });
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        public override string ToString() => actionMap != null ? actionMap.name + "/" + name : name;
    }
}
