// Stands in for Unity's Input System package: an action, its bindings and its performed event.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Unity's enum also has Value and PassThrough; this stub defines only Button.
    /// </summary>
    public enum InputActionType
    {
        Button
    }

    /// <summary>
    /// Unity's InputActionChange has many more members, such as ActionEnabled and ActionPerformed;
    /// this stub defines only BoundControlsChanged.
    /// </summary>
    public enum InputActionChange
    {
        BoundControlsChanged
    }

    public sealed class InputAction
    {
        public struct CallbackContext
        {
            public InputAction action { get; internal set; }
        }

        internal readonly List<InputBinding> _bindings = new List<InputBinding>();
        private bool _enabled;

        public InputAction(string name)
        {
            this.name = name;
        }

        public string name { get; }
        public InputActionMap actionMap { get; internal set; }
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(_bindings.ToArray());
        public bool enabled => _enabled;

        public event Action<CallbackContext> performed;

        public void Enable()
        {
            if (_enabled) return;
            _enabled = true;
            InputSystem.Enabled.Add(this);
        }

        internal void AddBinding(InputBinding binding)
        {
            if (binding.id == Guid.Empty) binding.id = Guid.NewGuid();
            _bindings.Add(binding);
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

        internal void Perform()
        {
            try
            {
                performed?.Invoke(new CallbackContext { action = this });
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        public override string ToString() => actionMap != null ? actionMap.name + "/" + name : name;
    }
}
