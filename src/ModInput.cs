/*
 * Owns the mod's input: a runtime action asset with an open action and an unobtainable-toggle
 * action, each with a keyboard and a controller binding under fixed IDs that ControlsMenu uses to
 * retarget cloned rows. Saved binding overrides are loaded from a config entry at construction and
 * written back when the mod's bindings change. Game bindings that share a path with a mod hold
 * binding get a tap interaction override. The patches below strip those overrides before the game
 * saves its rebinds and schedule them again afterwards. Update must be called regularly for the
 * sync to run.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Samples.RebindUI;
using UnityEngine.InputSystem.Utilities;

namespace SkinCollection
{
    public sealed class ModInput
    {
        public const string KeyboardGroup = "Keyboard";
        public const string ControllerGroup = "Controller";

        /// <summary>
        /// ControlsMenu writes these IDs into cloned rows and DecorateBinding finds bindings by
        /// them, so they must match the bindings added below.
        /// </summary>
        public static readonly Guid OpenKeyboardId     = new Guid("5b1f0c1e-6a43-4f7e-9d0a-1c2e3f405161");
        public static readonly Guid OpenControllerId   = new Guid("5b1f0c1e-6a43-4f7e-9d0a-1c2e3f405162");
        public static readonly Guid ToggleKeyboardId   = new Guid("5b1f0c1e-6a43-4f7e-9d0a-1c2e3f405163");
        public static readonly Guid ToggleControllerId = new Guid("5b1f0c1e-6a43-4f7e-9d0a-1c2e3f405164");

        /// <summary>
        /// Both use 0.5 s: a tapped game binding performs only if released within that time, while
        /// the mod's hold needs at least that long.
        /// </summary>
        private const string HoldInteraction = "hold(duration=0.5)";
        private const string TapInteraction  = "tap(duration=0.5)";

        private readonly InputActionAsset _asset;
        private readonly InputActionMap _map;
        private readonly ConfigEntry<string> _overrides;

        public InputAction Open { get; }
        public InputAction ToggleUnobtainable { get; }

        /// <summary>
        /// Set by the constructor; the patches below do nothing while it is null.
        /// </summary>
        public static ModInput Instance { get; private set; }

        /// <summary>
        /// Starts true so the first Update attempts a sync.
        /// </summary>
        private bool _tapDirty = true;

        public ModInput(ConfigEntry<string> overrides)
        {
            Instance = this;
            _overrides = overrides;

            _asset = ScriptableObject.CreateInstance<InputActionAsset>();
            _asset.name = "SkinCollectionInput";
            // Keeps the runtime asset across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(_asset);

            _map = new InputActionMap("SkinCollection");
            _asset.AddActionMap(_map);

            Open = _map.AddAction("OpenSkinMenu", InputActionType.Button);
            AddBinding(Open, OpenKeyboardId, "<Keyboard>/k", KeyboardGroup);
            AddBinding(Open, OpenControllerId, "<Gamepad>/select", ControllerGroup, HoldInteraction);

            ToggleUnobtainable = _map.AddAction("ToggleUnobtainableSkins", InputActionType.Button);
            AddBinding(ToggleUnobtainable, ToggleKeyboardId, "<Keyboard>/u", KeyboardGroup);
            AddBinding(ToggleUnobtainable, ToggleControllerId, "<Gamepad>/dpad/up", ControllerGroup);

            Load();

            InputSystem.onActionChange += OnActionChange;
            _map.Enable();
        }

        private void AddBinding(InputAction action, Guid id, string path, string group, string interactions = null)
        {
            _map.AddBinding(new InputBinding
            {
                id = id,
                path = path,
                groups = group,
                action = action.name,
                interactions = interactions
            });
        }

        public static string Display(InputAction action)
        {
            try
            {
                // Returns an empty string when no sprite name is found, and the Input System's
                // display string if the sprite lookup throws.
                return SpriteManager.InputToSpriteName(action) ?? "";
            }
            catch (Exception)
            {
                return action.GetBindingDisplayString();
            }
        }

        private void Load()
        {
            // An empty config keeps the default bindings; unparsable JSON is logged and the
            // defaults stay.
            if (string.IsNullOrEmpty(_overrides.Value)) return;

            try
            {
                _asset.LoadBindingOverridesFromJson(_overrides.Value);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Ignoring invalid saved bindings: " + e.Message);
            }
        }

        private void OnActionChange(object obj, InputActionChange change)
        {
            if (change != InputActionChange.BoundControlsChanged) return;
            // Set for any action, including the game's, since a game rebind can change which
            // bindings share a path with a hold binding.
            _tapDirty = true;

            // The sender may be an action, a map or an asset; only changes in this mod's map or
            // asset are saved.
            InputActionMap map = (obj as InputAction)?.actionMap ?? obj as InputActionMap;
            if (map != _map && obj != _asset) return;

            string json = _asset.SaveBindingOverridesAsJson();
            // Written only when the JSON differs, which avoids redundant config writes.
            if (json != _overrides.Value) _overrides.Value = json;
        }

        public static bool IsHold(InputBinding binding)
        {
            // Uses effective interactions so rebinds are honoured; any interaction string
            // containing hold counts.
            string effective = binding.effectiveInteractions;
            return !string.IsNullOrEmpty(effective) && effective.Contains("hold");
        }

        public void MarkDirty() => _tapDirty = true;

        public void Update()
        {
            if (_tapDirty) SyncTapOverrides();
        }

        private static InputActionAsset GameAsset()
        {
            try
            {
                // If GameInfo.Input throws, the asset is treated as unavailable.
                return GameInfo.Input != null ? GameInfo.Input.actions : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void SyncTapOverrides()
        {
            InputActionAsset game = GameAsset();
            // The dirty flag stays set until the game's asset exists, so the sync is retried on
            // later updates.
            if (game == null) return;

            _tapDirty = false;

            HashSet<string> paths = new HashSet<string>();
            foreach (InputBinding binding in _map.bindings)
            {
                if (IsHold(binding) && !string.IsNullOrEmpty(binding.effectivePath)) paths.Add(binding.effectivePath);
            }

            foreach (InputAction action in game)
            {
                for (int i = 0; i < action.bindings.Count; i++)
                {
                    InputBinding binding = action.bindings[i];
                    if (binding.isComposite || binding.isPartOfComposite) continue;

                    // Only bindings whose state differs are rewritten: a binding gains tap when a
                    // mod hold binding uses its path, and loses its tap override once none does.
                    bool want = paths.Contains(binding.effectivePath);
                    bool have = binding.overrideInteractions == TapInteraction;
                    if (want != have) SetTap(action, i, want);
                }
            }
        }

        /// <summary>
        /// Removes every tap override so a game save excludes them, then schedules a resync.
        /// </summary>
        public void StripTapOverrides(InputActionAsset asset)
        {
            if (asset == null) return;

            foreach (InputAction action in asset)
            {
                for (int i = 0; i < action.bindings.Count; i++)
                {
                    if (action.bindings[i].overrideInteractions == TapInteraction) SetTap(action, i, false);
                }
            }

            _tapDirty = true;
        }

        /// <summary>
        /// Replaces the override while copying its path and processors, so only the interaction
        /// changes.
        /// </summary>
        private static void SetTap(InputAction action, int index, bool on)
        {
            InputBinding binding = action.bindings[index];
            action.ApplyBindingOverride(index, new InputBinding
            {
                overridePath = binding.overridePath,
                overrideProcessors = binding.overrideProcessors,
                overrideInteractions = on ? TapInteraction : null
            });
        }
    }

    /// <summary>
    /// Strips tap overrides before the game saves rebinds, and marks them for reapplication after
    /// saving or loading.
    /// </summary>
    [HarmonyPatch(typeof(RebindSaveLoad), "Save")]
    internal static class RebindSaveLoadSavePatch
    {
        private static void Prefix(RebindSaveLoad __instance)
            => ModInput.Instance?.StripTapOverrides(__instance.actions);

        private static void Postfix() => ModInput.Instance?.MarkDirty();
    }

    [HarmonyPatch(typeof(RebindSaveLoad), "Load")]
    internal static class RebindSaveLoadLoadPatch
    {
        private static void Postfix() => ModInput.Instance?.MarkDirty();
    }
}
