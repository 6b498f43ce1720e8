// Stands in for Unity's Input System package: an asset of action maps, and a reference to an action.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>Enumerates every action of every map.</summary>
    public class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        private readonly List<InputActionMap> _maps = new List<InputActionMap>();

        public ReadOnlyArray<InputActionMap> actionMaps => new ReadOnlyArray<InputActionMap>(_maps.ToArray());

        public void AddActionMap(InputActionMap map)
        {
            if (map == null) throw new ArgumentNullException(nameof(map));
            if (map.asset != null) throw new InvalidOperationException($"Map '{map.name}' already belongs to an asset");
            if (FindActionMap(map.name) != null) throw new InvalidOperationException($"Asset already has a map '{map.name}'");
            map.asset = this;
            _maps.Add(map);
        }

        public InputActionMap FindActionMap(string name)
        {
            return _maps.Find(m => string.Equals(m.name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Finds "Action" in any map, or "Map/Action"; case-insensitive; null if absent.</summary>
        public InputAction FindAction(string name)
        {
            if (name == null) return null;
            int slash = name.IndexOf('/');
            if (slash >= 0) return FindActionMap(name.Substring(0, slash))?.FindAction(name);
            return _maps.Select(m => m.FindAction(name)).FirstOrDefault(a => a != null);
        }

        public void Enable()
        {
            foreach (InputActionMap map in _maps.ToArray()) map.Enable();
        }

        public void Disable()
        {
            foreach (InputActionMap map in _maps.ToArray()) map.Disable();
        }

        public IEnumerator<InputAction> GetEnumerator()
        {
            return _maps.SelectMany(m => m.actions).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }

        public static InputActionReference Create(InputAction action)
        {
            InputActionReference reference = CreateInstance<InputActionReference>();
            reference.Set(action);
            return reference;
        }

        public void Set(InputAction action)
        {
            this.action = action;
            name = action?.ToString();
        }
    }
}
