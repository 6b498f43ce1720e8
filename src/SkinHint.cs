using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace SkinCollection
{
    /// <summary>
    /// A one-time hint styled as a vanilla tutorial box, built from PlayerTutorial's own box
    /// prefab. The mod's ConfigEntry is the only record, and it is switched off the first
    /// time the menu is opened. Any vanilla tutorial on screen preempts it.
    /// </summary>
    public class SkinHint : MonoBehaviour
    {
        public static SkinHint Instance { get; private set; }
        public ConfigEntry<bool> Enabled;
        public ModInput Input;

        private TutorialBox _box;
        private TextMeshProUGUI _title;
        private TextMeshProUGUI _description;
        private PlayerInput _subscribedInput;
        /// <summary>
        /// A negative value means the quiet period isn't being timed.
        /// </summary>
        private float _quietSince = -1f;
        private bool _failed;
        private bool _finishPending;
        private float _finishAt = -1f;
        /// <summary>
        /// Timers use unscaled time, so they keep running while the game's time scale is zero.
        /// </summary>
        private const float FinishedHoldTime = 0.4f;
        private const float QuietTime = 5f;

        private static readonly FieldInfo TutorialToBoxField = AccessTools.Field(typeof(PlayerTutorial), "_tutorialToBox");
        private static readonly FieldInfo BoxPrefabField = AccessTools.Field(typeof(PlayerTutorial), "_box");
        private static readonly FieldInfo HolderField = AccessTools.Field(typeof(PlayerTutorial), "_tutorialHolder");
        private static readonly FieldInfo RectParentField = AccessTools.Field(typeof(TutorialBox), "_rectParent");

        private void Awake()
        {
            Instance = this;
            Strings.LanguageChanged += OnLanguageChanged;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            Strings.LanguageChanged -= OnLanguageChanged;
            Unsubscribe();
        }

        private void OnLanguageChanged()
        {
            // During the finish sequence the text is left as it is.
            if (_box != null && !_finishPending) RefreshText();
        }

        /// <summary>The menu has been opened, so the hint has done its job for good.</summary>
        public void Complete()
        {
            if (Enabled != null && Enabled.Value) Enabled.Value = false;
            // With no box on screen there is nothing to animate out, so only the setting changes.
            if (_box != null) _finishPending = true;
        }

        private void Update()
        {
            if (_finishPending)
            {
                // The box may have been destroyed elsewhere. Drop the pending finish rather than
                // touch it.
                if (_box == null) { _finishPending = false; return; }
                // Don't finish it over the menu or while the player is thinking
                if (SkinMenu.IsOpen || PlayerThinking.IsThinking) { _finishAt = -1f; return; }
                if (_finishAt < 0f)
                {
                    var image = Get<Image>(_box, "_image");
                    if (image != null) image.color = Get<Color>(_box, "_finishedColor");
                    _finishAt = Time.unscaledTime + FinishedHoldTime;
                }
                else if (Time.unscaledTime >= _finishAt)
                {
                    _finishPending = false;
                    _finishAt = -1f;
                    Unsubscribe();
                    _box.Finish();
                    _box = null;
                }
                return;
            }

            // After one failed Show the tip isn't tried again for the rest of the session.
            if (_failed || Enabled == null || !Enabled.Value || Input == null || _box != null) return;
            var tutorial = PlayerTutorial.Instance;
            // A vanilla tutorial box on screen, or an unreadable box dictionary, resets the quiet
            // timer.
            if (tutorial == null || PlayerThinking.IsThinking || !SkinMenu.CanUse()
                || !(TutorialToBoxField?.GetValue(tutorial) is IDictionary boxes) || boxes.Count > 0)
            {
                _quietSince = -1f;
                return;
            }

            // Show only once the conditions have held for QuietTime seconds.
            if (_quietSince < 0f) _quietSince = Time.unscaledTime;
            // If the conditions hold from 12.0 s unscaled time, the tip appears on the first frame
            // at or after 17.0 s. Any break restarts the count.
            if (Time.unscaledTime - _quietSince >= QuietTime) Show(tutorial);
        }

        private void Show(PlayerTutorial tutorial)
        {
            try
            {
                var prefab = BoxPrefabField?.GetValue(tutorial) as TutorialBox;
                var holder = HolderField?.GetValue(tutorial) as RectTransform;
                if (prefab == null || holder == null)
                    throw new InvalidOperationException("PlayerTutorial has no box prefab or holder");

                // Keep the clone inactive in a staging object while it is set up, then move
                // the finished box under the holder.
                var staging = new GameObject("SkinHintStaging");
                // A clone made under an inactive parent doesn't run Awake or OnEnable until it is
                // moved under the holder, after the localizers are off and the text is set.
                staging.SetActive(false);
                staging.transform.SetParent(holder, false);
                _box = Instantiate(prefab, staging.transform);
                _box.name = "SkinCollectionHint";

                // The prefab's text is localized by key; switch that off and write the mod's own strings.
                foreach (var localize in _box.GetComponentsInChildren<LocalizeStringEvent>(true))
                    localize.enabled = false;
                _title = Get<TextMeshProUGUI>(_box, "_titleText");
                _description = Get<TextMeshProUGUI>(_box, "_descriptionText");

                RectParentField?.SetValue(_box, holder);
                RefreshText();

                _box.transform.SetParent(holder, false);
                // The box has already been moved out, so this removes only the empty staging
                // object.
                Destroy(staging);

                _subscribedInput = GameInfo.Input;
                if (_subscribedInput != null)
                    _subscribedInput.onControlsChanged += OnControlsChanged;
            }
            catch (Exception e)
            {
                _failed = true;
                // Removes a half-built clone so nothing partial stays on screen.
                if (_box != null) Destroy(_box.gameObject);
                _box = null;
                Plugin.Log.LogWarning("Could not show the Skin Collection tip: " + e.Message);
            }
        }

        // Once the box is gone stop listening; otherwise show the key for the new controls
        private void OnControlsChanged(PlayerInput input)
        {
            // The event can still arrive after the box has finished some other way.
            if (_box == null) Unsubscribe();
            else RefreshText();
        }

        /// <summary>Rewrites the strings for the current language and binding.</summary>
        private void RefreshText()
        {
            if (_title != null) _title.text = Strings.Get("Title");
            if (_description == null) return;
            var key = ModInput.Display(Input.Open);
            if (string.IsNullOrEmpty(key))
                _description.text = Strings.Get("HintUnbound", Strings.Get("Title"));
            else
                _description.text = Strings.Get(CurrentBindingIsHold() ? "HintHold" : "HintPress", key);
        }

        // The verb has to match the binding: a Hold binding opens the menu only after the hold
        /// <summary>True when the open binding for the current control scheme is a hold.</summary>
        private bool CurrentBindingIsHold()
        {
            string scheme = GameInfo.Input != null ? GameInfo.Input.currentControlScheme : null;
            // With no control scheme known, the text uses the press wording.
            if (string.IsNullOrEmpty(scheme)) return false;
            var mask = InputBinding.MaskByGroup(scheme);
            foreach (var binding in Input.Open.bindings)
                if (mask.Matches(binding)) return ModInput.IsHold(binding);
            return false;
        }

        private void Unsubscribe()
        {
            if (_subscribedInput != null)
                _subscribedInput.onControlsChanged -= OnControlsChanged;
            // Clearing the field makes repeat calls harmless, since both finishing and OnDestroy
            // call this.
            _subscribedInput = null;
        }

        private static T Get<T>(object obj, string field)
        {
            var f = AccessTools.Field(obj.GetType(), field);
            // Returns the type's default when the field is missing or holds another type.
            return f != null && f.GetValue(obj) is T value ? value : default;
        }
    }
}
