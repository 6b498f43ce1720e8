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
            map.asset = this;
            _maps.Add(map);
        }

        /// <summary>Finds the action in any map, case-insensitive; null if absent.</summary>
        public InputAction FindAction(string name)
        {
            return _maps.Select(m => m.FindAction(name)).FirstOrDefault(a => a != null);
        }

        public void Enable()
        {
            foreach (InputActionMap map in _maps.ToArray()) map.Enable();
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
            reference.action = action;
            reference.name = action.ToString();
            return reference;
        }
    }
}
