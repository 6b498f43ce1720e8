// Stands in for the Input System's rebinding UI sample the game uses: one binding's row button, and the saved overrides.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using TMPro;

namespace UnityEngine.InputSystem.Samples.RebindUI
{
    /// <summary>Shows one binding of one action, found by the binding's id.</summary>
    public class RebindActionUI : MonoBehaviour
    {
        private InputActionReference m_Action;
        private string m_BindingId;

        public TextMeshProUGUI actionLabel;
        public TextMeshProUGUI bindingText;
        public TextMeshProUGUI rebindPrompt;
        public TextMeshProUGUI rebindInfo;
        public GameObject rebindOverlay;

        public InputActionReference actionReference
        {
            get => m_Action;
            set => m_Action = value;
        }

        public string bindingId
        {
            get => m_BindingId;
            set => m_BindingId = value;
        }

        /// <summary>
        /// An id with no matching binding only gives false here, where the Input System sample's
        /// version also logs an error.
        /// </summary>
        public bool ResolveActionAndBinding(out InputAction action, out int bindingIndex)
        {
            bindingIndex = -1;
            action = m_Action != null ? m_Action.action : null;
            if (action == null || string.IsNullOrEmpty(m_BindingId)) return false;
            bindingIndex = action.FindBindingById(m_BindingId);
            return bindingIndex >= 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateBindingDisplay()
        {
            // Unlike the Input System sample, this stub passes no display string options and
            // raises no binding UI update event. It only writes the display string to bindingText,
            // and leaves the text blank when the binding does not resolve.
            string display = "";
            if (ResolveActionAndBinding(out InputAction action, out int bindingIndex))
            {
                display = action.GetBindingDisplayString(bindingIndex);
            }
            if (bindingText != null) bindingText.text = display;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable()
        {
            InputSystem.onActionChange += OnActionChange;
            UpdateBindingDisplay();
        }

        private void OnDisable()
        {
            InputSystem.onActionChange -= OnActionChange;
        }

        /// <summary>Redraws when the bindings of this action, its map or its asset change.</summary>
        private void OnActionChange(object changed, InputActionChange change)
        {
            if (change != InputActionChange.BoundControlsChanged) return;
            InputAction action = m_Action != null ? m_Action.action : null;
            if (action == null) return;
            InputActionMap map = action.actionMap;
            if (ReferenceEquals(changed, action) || (map != null && (ReferenceEquals(changed, map) || ReferenceEquals(changed, map.asset))))
            {
                UpdateBindingDisplay();
            }
        }
    }

    /// <summary>Keeps an asset's binding overrides in a JSON file.</summary>
    public class RebindSaveLoad : MonoBehaviour
    {
        public InputActionAsset actions;
        /// <summary>The game's own bindings file (dataFolder/bindings.json).</summary>
        public string filePath;

        private void Start()
        {
            Load();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            if (actions == null || string.IsNullOrEmpty(filePath)) return;
            string folder = Path.GetDirectoryName(Path.GetFullPath(filePath));
            Directory.CreateDirectory(folder);
            File.WriteAllText(filePath, actions.SaveBindingOverridesAsJson());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load()
        {
            if (actions == null || string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return;
            string json = File.ReadAllText(filePath);
            if (string.IsNullOrWhiteSpace(json)) return;
            try
            {
                actions.LoadBindingOverridesFromJson(json);
            }
            catch (Exception e)
            {
                Debug.Log("Could not load the saved bindings: " + e.Message);
            }
        }
    }
}
