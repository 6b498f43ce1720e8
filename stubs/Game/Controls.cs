// Stands in for the game's Controls menu and its menus setup: GameMenus builds the tutorial canvas, the Controls menu and the saved bindings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Samples.RebindUI;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

public static class GameMenus
{
    public const string Table = "Controls";
    public static readonly string[] Schemes = { "Keyboard", "Controller" };
    private static readonly string[][] Columns =
    {
        new[] { "Jump", "Interact", "PlayerTab" },
        new[] { "Pause", "Inventory" }
    };

    // language code -> (entry -> text)
    private static readonly Dictionary<string, Dictionary<string, string>> Texts = new Dictionary<string, Dictionary<string, string>>
    {
        ["en"] = new Dictionary<string, string>
        {
            ["Controls.Title"] = "Controls",
            ["Controls.Jump"] = "Jump",
            ["Controls.Interact"] = "Interact",
            ["Controls.PlayerTab"] = "Journal",
            ["Controls.Pause"] = "Pause",
            ["Controls.Inventory"] = "Inventory",
            ["Controls.RebindPrompt"] = "Press a new control",
            ["Tutorial.Box.Title"] = "Tip",
            ["Tutorial.Box.Description"] = "",
            ["Tutorial.Fishing.Title"] = "Fishing",
            ["Tutorial.Fishing.Description"] = "Hold the cast button to throw your line.",
            ["Tutorial.Journal.Title"] = "Journal",
            ["Tutorial.Journal.Description"] = "Open your journal to see the fish you have caught.",
            ["Tutorial.Inventory.Title"] = "Inventory",
            ["Tutorial.Inventory.Description"] = "Open your inventory to equip your items."
        },
        ["de"] = new Dictionary<string, string>
        {
            ["Controls.Title"] = "Steuerung",
            ["Controls.Jump"] = "Springen",
            ["Controls.Interact"] = "Interagieren",
            ["Controls.PlayerTab"] = "Tagebuch",
            ["Controls.Pause"] = "Pause",
            ["Controls.Inventory"] = "Inventar",
            ["Controls.RebindPrompt"] = "Drücke eine neue Taste",
            ["Tutorial.Box.Title"] = "Tipp",
            ["Tutorial.Box.Description"] = "",
            ["Tutorial.Fishing.Title"] = "Angeln",
            ["Tutorial.Fishing.Description"] = "Halte die Wurftaste, um die Angel auszuwerfen.",
            ["Tutorial.Journal.Title"] = "Tagebuch",
            ["Tutorial.Journal.Description"] = "Öffne dein Tagebuch, um deine gefangenen Fische zu sehen.",
            ["Tutorial.Inventory.Title"] = "Inventar",
            ["Tutorial.Inventory.Description"] = "Öffne dein Inventar, um deine Gegenstände auszurüsten."
        }
    };

    public static GameObject ControlsCanvas { get; private set; }
    public static RebindSaveLoad SaveLoad { get; private set; }
    public static bool ControlsOpen => ControlsCanvas != null && ControlsCanvas.activeSelf;

    /// <summary>Builds the menus for the game's actions (GameInfo.Input must be set up); bindings are kept in dataFolder/bindings.json.</summary>
    public static void Create(string dataFolder)
    {
        InputActionAsset asset = GameInfo.Input != null ? GameInfo.Input.actions : null;
        if (asset == null) throw new InvalidOperationException("GameMenus.Create needs GameInfo.Input with its actions");
        AddStrings();

        GameObject root = new GameObject("GameMenus");
        SaveLoad = root.AddComponent<RebindSaveLoad>();
        SaveLoad.actions = asset;
        // The Input System's RebindSaveLoad sample keeps the overrides in PlayerPrefs, loading
        // them in OnEnable and saving them in OnDisable. The one used here takes a file path
        // instead, and CloseControls calls its Save itself.
        SaveLoad.filePath = Path.Combine(dataFolder, "bindings.json");

        CreateTutorial(root.transform);
        ControlsCanvas = CreateControls(asset);
    }

    private static void AddStrings()
    {
        foreach (KeyValuePair<string, Dictionary<string, string>> language in Texts)
        {
            // Unity Localization has no StringTables dictionary. Its texts come from string table
            // assets through LocalizationSettings.StringDatabase. In this stub, a table is a plain
            // dictionary per language code, which this loop creates on first use and then fills
            // entry by entry.
            if (!LocalizationSettings.StringTables.TryGetValue(language.Key, out Dictionary<string, string> table))
            {
                table = new Dictionary<string, string>();
                LocalizationSettings.StringTables[language.Key] = table;
            }
            foreach (KeyValuePair<string, string> entry in language.Value) table[entry.Key] = entry.Value;
        }
    }

    private static void CreateTutorial(Transform root)
    {
        // The prefab is active itself but sits in an inactive folder, so it never runs and clones of it start active.
        GameObject prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        prefabs.transform.SetParent(root, false);

        GameObject boxObject = Ui("TutorialBox", prefabs.transform, typeof(Image));
        ((RectTransform)boxObject.transform).sizeDelta = new Vector2(400f, 120f);
        TextMeshProUGUI title = Localized(Text("Title", boxObject.transform), PlayerTutorial.Table, "Tutorial.Box.Title");
        TextMeshProUGUI description = Localized(Text("Description", boxObject.transform), PlayerTutorial.Table, "Tutorial.Box.Description");
        TutorialBox box = boxObject.AddComponent<TutorialBox>();
        box.Init(boxObject.GetComponent<Image>(), new Color(0.45f, 0.8f, 0.45f, 1f), title, description);

        GameObject canvas = Ui("TutorialCanvas", null, typeof(Canvas), typeof(CanvasGroup));
        canvas.GetComponent<Canvas>().sortingOrder = 10;
        GameObject holder = Ui("TutorialHolder", canvas.transform, typeof(VerticalLayoutGroup));
        PlayerTutorial tutorial = canvas.AddComponent<PlayerTutorial>();
        tutorial.Init(box, (RectTransform)holder.transform);
    }

    private static GameObject CreateControls(InputActionAsset asset)
    {
        // Built inactive: the rows' OnEnable runs when the menu is opened.
        GameObject canvas = Ui("ControlsCanvas", null, typeof(Canvas), typeof(CanvasGroup));
        canvas.SetActive(false);
        canvas.GetComponent<Canvas>().sortingOrder = 20;
        GameObject panel = Ui("Panel", canvas.transform);
        Localized(Text("Title", panel.transform), Table, "Controls.Title");

        for (int c = 0; c < Columns.Length; c++)
        {
            GameObject column = Ui("Column" + (c + 1), panel.transform, typeof(VerticalLayoutGroup));
            List<Selectable[]> rows = new List<Selectable[]>();
            foreach (string action in Columns[c])
            {
                Selectable[] row = AddRow(column.transform, asset, action);
                if (row != null) rows.Add(row);
            }
            Navigate(rows);
        }
        return canvas;
    }

    /// <summary>A label and one RebindActionUI per control scheme; returns the row's buttons.</summary>
    private static Selectable[] AddRow(Transform column, InputActionAsset asset, string actionName)
    {
        InputAction action = asset.FindAction(actionName);
        if (action == null)
        {
            Debug.Log("Controls menu: the game has no action " + actionName);
            return null;
        }
        GameObject row = Ui(actionName, column, typeof(HorizontalLayoutGroup));
        TextMeshProUGUI label = Localized(Text("Label", row.transform), Table, "Controls." + actionName);

        Selectable[] buttons = new Selectable[Schemes.Length];
        for (int s = 0; s < Schemes.Length; s++)
        {
            GameObject holder = Ui(Schemes[s] + "Binding", row.transform);
            GameObject buttonObject = Ui("Button", holder.transform, typeof(Image), typeof(Button));
            Button button = buttonObject.GetComponent<Button>();
            button.targetGraphic = buttonObject.GetComponent<Image>();
            TextMeshProUGUI bindingText = Text("BindingText", buttonObject.transform);

            GameObject overlay = Ui("RebindOverlay", holder.transform);
            overlay.SetActive(false);
            TextMeshProUGUI prompt = Localized(Text("Prompt", overlay.transform), Table, "Controls.RebindPrompt");
            TextMeshProUGUI info = Text("Info", overlay.transform);

            InputBinding mask = InputBinding.MaskByGroup(Schemes[s]);
            int index = action.bindings.ToList().FindIndex(b => mask.Matches(b));
            RebindActionUI ui = holder.AddComponent<RebindActionUI>();
            ui.actionReference = InputActionReference.Create(action);
            ui.bindingId = index >= 0 ? action.bindings[index].id.ToString() : null;
            ui.actionLabel = label;
            ui.bindingText = bindingText;
            ui.rebindPrompt = prompt;
            ui.rebindInfo = info;
            ui.rebindOverlay = overlay;
            buttons[s] = button;
        }
        return buttons;
    }

    /// <summary>Explicit navigation: up and down through the column, left and right within a row.</summary>
    private static void Navigate(List<Selectable[]> rows)
    {
        for (int r = 0; r < rows.Count; r++)
        {
            for (int s = 0; s < rows[r].Length; s++)
            {
                rows[r][s].navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnUp = r > 0 ? rows[r - 1][s] : null,
                    selectOnDown = r + 1 < rows.Count ? rows[r + 1][s] : null,
                    selectOnLeft = s > 0 ? rows[r][s - 1] : null,
                    selectOnRight = s + 1 < rows[r].Length ? rows[r][s + 1] : null
                };
            }
        }
    }

    private static GameObject Ui(string name, Transform parent, params Type[] components)
    {
        GameObject gameObject = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        if (parent != null) gameObject.transform.SetParent(parent, false);
        return gameObject;
    }

    private static TextMeshProUGUI Text(string name, Transform parent)
    {
        return Ui(name, parent, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
    }

    private static TextMeshProUGUI Localized(TextMeshProUGUI text, string table, string entry)
    {
        LocalizeStringEvent localize = text.gameObject.AddComponent<LocalizeStringEvent>();
        localize.StringReference = new LocalizedString(table, entry);
        localize.RefreshString();
        return text;
    }

    /// <summary>Opens the Controls menu (the rows' RebindActionUI.OnEnable runs).</summary>
    public static void OpenControls()
    {
        if (ControlsCanvas == null || ControlsOpen) return;
        ControlsCanvas.SetActive(true);
        Button first = ControlsCanvas.GetComponentInChildren<Button>();
        if (EventSystem.current != null && first != null) EventSystem.current.SetSelectedGameObject(first.gameObject);
    }

    /// <summary>Saves the bindings, then closes the Controls menu.</summary>
    public static void CloseControls()
    {
        if (!ControlsOpen) return;
        SaveLoad.Save();
        ControlsCanvas.SetActive(false);
    }

    /// <summary>
    /// What the menu's interactive rebind does when the player presses a new control: overrides
    /// the action's binding of the current control scheme with controlPath. False when there is
    /// no such action or binding.
    /// </summary>
    public static bool Rebind(string actionName, string controlPath)
    {
        InputAction action = FindAction(actionName);
        if (action == null)
        {
            Debug.Log("Rebind: no action " + actionName);
            return false;
        }
        string scheme = GameInfo.Input != null ? GameInfo.Input.currentControlScheme : null;
        InputBinding mask = InputBinding.MaskByGroup(scheme);
        int index = action.bindings.ToList().FindIndex(b => !b.isComposite && mask.Matches(b));
        if (index < 0)
        {
            Debug.Log("Rebind: " + actionName + " has no binding for " + scheme);
            return false;
        }
        // Like the interactive rebind only the path changes; the binding's other overrides stay.
        InputBinding binding = action.bindings[index];
        action.ApplyBindingOverride(index, new InputBinding
        {
            overridePath = controlPath,
            overrideInteractions = binding.overrideInteractions,
            overrideProcessors = binding.overrideProcessors
        });
        if (ControlsCanvas != null)
        {
            foreach (RebindActionUI ui in ControlsCanvas.GetComponentsInChildren<RebindActionUI>(true)) ui.UpdateBindingDisplay();
        }
        return true;
    }

    /// <summary>The game's action, else one in any enabled action asset (the plugin's own).</summary>
    private static InputAction FindAction(string name)
    {
        InputAction action = GameInfo.Input != null && GameInfo.Input.actions != null ? GameInfo.Input.actions.FindAction(name) : null;
        if (action != null) return action;
        foreach (InputActionAsset asset in Resources.FindObjectsOfTypeAll<InputActionAsset>())
        {
            if (!asset.actionMaps.Any(m => m.enabled)) continue;
            action = asset.FindAction(name);
            if (action != null) return action;
        }
        return null;
    }
}
