// Stands in for Unity's Input System package: the component that holds a player's actions and control scheme.
using System;

namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
        public string currentControlScheme { get; private set; }

        public event Action<PlayerInput> onControlsChanged;

        public void SwitchCurrentControlScheme(string scheme)
        {
            currentControlScheme = scheme;
            onControlsChanged?.Invoke(this);
        }
    }
}
