/*
 * Bootstraps the mod. Awake binds the config entries, adds the SkinMenu and SkinHint components to
 * the plugin's GameObject, hands them their entries, and then applies every Harmony patch class.
 * Start builds ModInput from the saved binding overrides and wires its Open and ToggleUnobtainable
 * actions, so the menu and the hint have no Input until Start has run. Each frame, Update advances
 * the input and runs ControlsMenu's pending work.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine.InputSystem;

namespace SkinCollection
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "velsaro.howtofish.skincollection";
        public const string PluginName = "Skin Collection";
        public const string PluginVersion = "1.1.2";

        /// <summary>
        /// Set first thing in Awake. SkinCatalog and SkinHint log through this static field, so it
        /// is null until the plugin has awoken.
        /// </summary>
        internal static ManualLogSource Log;

        private ConfigEntry<bool> _missingAsSilhouette;
        private ConfigEntry<bool> _logOnOpen;
        private ConfigEntry<string> _bindings;
        private ModInput _input;
        private SkinMenu _menu;
        private SkinHint _hint;

        private void Awake()
        {
            Log = Logger;
            _missingAsSilhouette = Config.Bind("General", "MissingAsSilhouette", true,
                "Draw skins you don't own as black silhouettes, like undiscovered fish in the journal. " +
                "If false they are dimmed instead.");
            var showUnobtainable = Config.Bind("General",
                "ShowUnobtainable", false,
                "Show skins the slot machine can't give. They never count toward the totals. " +
                "Remembered from the in-menu toggle.");
            // The empty default means no overrides. ModInput gets the entry itself in Start, not
            // just its value.
            _bindings = Config.Bind("Controls", "BindingOverrides", "",
                "Keybinds changed in the game's Controls menu (Skin collection rows). Managed by the game menu; clear to reset.");
            var tip = Config.Bind("General",
                "TutorialHint", true,
                "Show a one-time tip in the game's tutorial style explaining how to open the skin menu. " +
                "Turns itself off the first time you open the menu; set back to true to see it again.");
            _logOnOpen = Config.Bind("Debug", "LogCatalogOnOpen", false,
                "Also write the full skin list to the log when the menu opens.");

            _menu = gameObject.AddComponent<SkinMenu>();
            _menu.ShowUnobtainable = showUnobtainable;
            _hint = gameObject.AddComponent<SkinHint>();
            // SkinHint.Complete writes false to this entry, so the tip stays off across sessions
            // once the menu has been opened.
            _hint.Enabled = tip;

            PatchAll();
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        private static void PatchAll()
        {
            // Each patch class is independent: if one fails to apply, that feature is
            // disabled and the rest (including the whole mod) keep working.
            var harmony = new Harmony(PluginGuid);
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                // Only classes with a HarmonyPatch attribute declared on the class itself get a
                // processor; the false argument ignores attributes inherited from base types.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (System.Exception e)
                {
                    Log.LogError("Could not apply patch " + type.Name + "; that feature is off: " + e.Message);
                }
            }
        }

        private void Start()
        {
            _input = new ModInput(_bindings);
            _input.Open.performed += _ => ToggleMenu();
            _input.ToggleUnobtainable.performed += _ => _menu.ToggleUnobtainable();
            _menu.Input = _input;
            _hint.Input = _input;
            ControlsMenu.Init(_input);
        }

        private void ToggleMenu()
        {
            // The silhouette setting is copied on every toggle, so a config edit takes effect the
            // next time the menu is toggled.
            _menu.MissingAsSilhouette = _missingAsSilhouette.Value;
            // IsOpen is still false just before Toggle opens the menu, so the catalog is logged
            // only on opening, never on closing.
            if (_logOnOpen.Value && !SkinMenu.IsOpen) SkinCatalog.LogSummary(Log);
            _menu.Toggle();
        }

        private void Update()
        {
            _input?.Update();
            ControlsMenu.ProcessPending();
        }
    }
}
