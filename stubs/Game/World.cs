// Stands in for the game's scene: World builds it from a plain-text world file.
//
// The world file has one statement per line; blank lines and lines starting with '#' are skipped.
// Where the last argument is NAME... or TEXT..., it runs to the end of the line and may hold spaces.
//   language CODE                   the selected language (en, de, or any code given in a text line); default en
//   slots N                         Journal slots per page; default 8
//   item ID NAME...                 an item (ID 0-254); NAME is its English name, the string "Item.ID"
//   skin ID|boat RARITY NAME...     the next skin of that item or of the boat: the first one is index 0, the
//                                   default; RARITY is Default, Common, Rare or Legendary (Default past index 0:
//                                   the slot machine never gives it)
//   boat NAME [prefab]              the boat; with "prefab" only the spawn manager's prefab exists, no live boat
//   owned ID|boat INDEX...          skin indices unlocked in the save
//   nosave                          no save is loaded (owned lines are then ignored)
//   inventory ID [SKIN [COOKNESS]]  a hotbar slot holding the item in that skin; without any, one empty slot
//   fish NAME WORTH BAIT [caught] [drip]  a Journal creature; '_' in NAME and BAIT stands for a space
//   text CODE KEY TEXT...           a string table entry in language CODE (adds or overrides)
//   tutorial KEY SECONDS            a vanilla tutorial box (Fishing, Journal, Inventory) on screen from the start
//                                   until the player has done its task, SECONDS later
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Parses the world file into a Spec, turning a malformed line into a FormatException that names
/// its line number, then builds the scene from it. Build fills the string tables (built-in English
/// and German entries, then item names, then text lines) before selecting the language. It builds
/// its roots inactive and activates six of them together once wired, leaving the boat prefab's
/// folder inactive; only then is a live boat spawned, unless the boat line says prefab. Load then
/// creates the menus and, for each tutorial line, shows its box and finishes it after the given
/// seconds through a coroutine on PlayerTutorial.Instance.
/// </summary>
public static class World
{
    private static readonly Dictionary<string, Dictionary<string, string>> Strings = new Dictionary<string, Dictionary<string, string>>
    {
        ["en"] = new Dictionary<string, string>
        {
            ["Game.Boat"] = "Boat",
            ["Game.Close"] = "Close {0}",
            ["Journal.Title"] = "Journal",
            ["Journal.Progress"] = "Caught {0} / {1}, page {2} / {3}",
            ["Journal.DripProgress"] = "Drips {0} / {1}",
            ["Journal.DripChance"] = "Drip chance {0}%",
            ["Journal.Unknown"] = "???",
            ["Journal.Worth"] = "${0}",
            ["Journal.Bait"] = "Bait: {0}",
            ["Journal.Drip"] = "Drip!"
        },
        ["de"] = new Dictionary<string, string>
        {
            ["Game.Boat"] = "Boot",
            ["Game.Close"] = "{0} Schließen",
            ["Journal.Title"] = "Tagebuch",
            ["Journal.Progress"] = "Gefangen {0} / {1}, Seite {2} / {3}",
            ["Journal.DripProgress"] = "Drips {0} / {1}",
            ["Journal.DripChance"] = "Drip-Chance {0}%",
            ["Journal.Unknown"] = "???",
            ["Journal.Worth"] = "{0} $",
            ["Journal.Bait"] = "Köder: {0}",
            ["Journal.Drip"] = "Drip!"
        }
    };

    private static readonly Dictionary<string, Locale> Locales = new Dictionary<string, Locale>();

    private sealed class Spec
    {
        public string Language = "en";
        public int Slots = 8;
        public readonly List<(byte Id, string Name)> Items = new List<(byte, string)>();
        public readonly Dictionary<string, List<(Rarity Rarity, string Name)>> Skins = new Dictionary<string, List<(Rarity, string)>>();
        public string Boat;
        public bool BoatPrefabOnly;
        public readonly Dictionary<string, List<byte>> Owned = new Dictionary<string, List<byte>>();
        public bool NoSave;
        public readonly List<(byte Id, int Skin, float Cookness)> Inventory = new List<(byte, int, float)>();
        public readonly List<Creature> Fish = new List<Creature>();
        public readonly List<(string Code, string Key, string Text)> Texts = new List<(string, string, string)>();
        public readonly List<(string Key, float Seconds)> Tutorials = new List<(string, float)>();
    }

    /// <summary>Builds the scene from the world file; dataFolder is where the game keeps its files (bindings).</summary>
    public static void Load(string worldFile, string dataFolder)
    {
        Spec spec = Parse(File.ReadAllLines(worldFile));
        Build(spec);
        GameMenus.Create(dataFolder);
        foreach (var tutorial in spec.Tutorials)
        {
            PlayerTutorial.Instance.Show(tutorial.Key);
            PlayerTutorial.Instance.StartCoroutine(FinishTutorial(tutorial.Key, tutorial.Seconds));
        }
    }

    /// <summary>The mouse wheel: pages the Journal while it is open.</summary>
    public static void Scroll(int n)
    {
        if (PlayerThinking.IsThinking)
        {
            PlayerUI.ScrollThinkingPage(n);
        }
    }

    /// <summary>Selects the language with this code (one Locale per code).</summary>
    public static void SetLanguage(string code)
    {
        LocalizationSettings.SelectedLocale = LocaleFor(code);
    }

    private static Locale LocaleFor(string code)
    {
        if (!Locales.TryGetValue(code, out Locale locale))
        {
            Locales[code] = locale = Locale.CreateLocale(code);
        }
        return locale;
    }

    private static Spec Parse(string[] lines)
    {
        var spec = new Spec();
        for (int n = 0; n < lines.Length; n++)
        {
            string line = lines[n].Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }
            string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (w[0])
                {
                    case "language":
                        spec.Language = w[1];
                        break;
                    case "slots":
                        spec.Slots = int.Parse(w[1]);
                        break;
                    case "item":
                        spec.Items.Add((byte.Parse(w[1]), Rest(w, 2)));
                        break;
                    case "skin":
                        if (!spec.Skins.TryGetValue(w[1], out var skins))
                        {
                            spec.Skins[w[1]] = skins = new List<(Rarity, string)>();
                        }
                        skins.Add(((Rarity)Enum.Parse(typeof(Rarity), w[2], true), Rest(w, 3)));
                        break;
                    case "boat":
                        spec.Boat = w[1];
                        spec.BoatPrefabOnly = w.Length > 2 && w[2] == "prefab";
                        break;
                    case "owned":
                        if (!spec.Owned.TryGetValue(w[1], out var owned))
                        {
                            spec.Owned[w[1]] = owned = new List<byte>();
                        }
                        owned.AddRange(w.Skip(2).Select(byte.Parse));
                        break;
                    case "nosave":
                        spec.NoSave = true;
                        break;
                    case "inventory":
                        spec.Inventory.Add((byte.Parse(w[1]), w.Length > 2 ? int.Parse(w[2]) : 0,
                            w.Length > 3 ? float.Parse(w[3], CultureInfo.InvariantCulture) : 0f));
                        break;
                    case "fish":
                        spec.Fish.Add(new Creature
                        {
                            Name = w[1].Replace('_', ' '),
                            Worth = int.Parse(w[2]),
                            Bait = w[3].Replace('_', ' '),
                            Caught = w.Skip(4).Contains("caught"),
                            Drip = w.Skip(4).Contains("drip")
                        });
                        break;
                    case "text":
                        spec.Texts.Add((w[1], w[2], Rest(w, 3)));
                        break;
                    case "tutorial":
                        spec.Tutorials.Add((w[1], float.Parse(w[2], CultureInfo.InvariantCulture)));
                        break;
                    default:
                        throw new FormatException("unknown statement '" + w[0] + "'");
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is OverflowException)
            {
                throw new FormatException("World file line " + (n + 1) + " (" + line + "): " + e.Message, e);
            }
        }
        return spec;
    }

    private static System.Collections.IEnumerator FinishTutorial(string key, float seconds)
    {
        yield return new WaitForSeconds(seconds);
        PlayerTutorial.Instance.Finish(key);
    }

    private static string Rest(string[] words, int from)
    {
        if (from >= words.Length)
        {
            throw new FormatException("a name is missing");
        }
        return string.Join(" ", words.Skip(from));
    }

    private static void Build(Spec spec)
    {
        BuildStrings(spec);
        SetLanguage(spec.Language);

        var itemShader = new Shader(ShaderManager.ItemShaderName, "_SkinTex", "_UseSkin", "_Cookness");
        var boatShader = new Shader(ShaderManager.BoatShaderName, "_BoatSkinTex", "_UseSkin");
        var fishShader = new Shader("Game/Fish", "_MainTex");

        GameObject managers = Root("Managers", false);
        managers.AddComponent<ShaderManager>().Init(itemShader, boatShader);
        SpawnManager spawner = managers.AddComponent<SpawnManager>();

        BuildItems(spec);
        Boat prefab = BuildBoatPrefab(spec, boatShader);
        if (prefab != null)
        {
            spawner.Init(prefab);
        }
        BuildSave(spec);

        GameObject events = Root("EventSystem", false);
        events.AddComponent<EventSystem>();
        GameObject input = BuildInput();
        GameObject player = BuildPlayer(spec, itemShader);

        GameInfo.DripChance = 1f;
        GameInfo.Creatures = spec.Fish;
        foreach (Creature creature in spec.Fish)
        {
            creature.Mesh = new Mesh { name = creature.Name };
        }
        GameInfo.JournalTexture = new RenderTexture(1024, 512, 24) { name = "JournalTexture" };
        GameInfo.JournalTexture.Create();
        GameObject stage = Root("JournalStage", false);
        stage.transform.position = new Vector3(0f, -1000f, 0f);
        Camera camera = Node("JournalCamera", stage.transform, false).AddComponent<Camera>();
        camera.targetTexture = GameInfo.JournalTexture;
        camera.enabled = false;
        var fishMaterial = new Material(fishShader) { name = "FishMaterial" };
        var filters = new List<MeshFilter>();
        for (int i = 0; i < spec.Slots; i++)
        {
            GameObject model = Node("SlotModel" + i, camera.transform, false);
            model.transform.localPosition = new Vector3(i * 2f - spec.Slots, 0f, 5f);
            filters.Add(model.AddComponent<MeshFilter>());
            model.AddComponent<MeshRenderer>().sharedMaterial = fishMaterial;
        }
        GameObject ui = BuildPlayerUI(filters, camera);

        foreach (GameObject root in new[] { managers, events, input, player, stage, ui })
        {
            root.SetActive(true);
        }
        if (prefab != null && !spec.BoatPrefabOnly)
        {
            spawner.SpawnBoat();
        }
    }

    private static void BuildStrings(Spec spec)
    {
        foreach (var language in Strings)
        {
            Table(language.Key);
            foreach (var entry in language.Value)
            {
                Table(language.Key)[entry.Key] = entry.Value;
            }
        }
        foreach (var item in spec.Items)
        {
            Table("en")["Item." + item.Id] = item.Name;
        }
        foreach (var text in spec.Texts)
        {
            Table(text.Code)[text.Key] = text.Text;
        }
        foreach (string code in LocalizationSettings.StringTables.Keys.ToList())
        {
            LocaleFor(code);
        }
    }

    private static Dictionary<string, string> Table(string code)
    {
        if (!LocalizationSettings.StringTables.TryGetValue(code, out var table))
        {
            LocalizationSettings.StringTables[code] = table = new Dictionary<string, string>();
        }
        return table;
    }

    private static void BuildItems(Spec spec)
    {
        var items = new List<Item>();
        foreach (var entry in spec.Items)
        {
            Item item = ScriptableObject.CreateInstance<Item>();
            item.name = entry.Name.Replace(" ", "");
            item.ID = entry.Id;
            item.Mesh = new Mesh { name = item.name };
            item.InventoryMeshPos = new Vector3(0f, 0.05f, 0f);
            item.InventoryMeshRot = new Vector3(0f, 90f, 30f);
            item.InventoryMeshScale = 0.8f;
            item.NameLocalized = new LocalizedString(LocalizationManager.Table, "Item." + entry.Id);
            item.SkinPreset = Preset(item.name, spec, entry.Id.ToString());
            items.Add(item);
        }
        GameInfo.Items = items;
        GameInfo.ItemWithSkinsforCommands = items.Where(i => i.SkinPreset != null).ToArray();
    }

    private static SkinPreset Preset(string owner, Spec spec, string key)
    {
        if (!spec.Skins.TryGetValue(key, out var skins) || skins.Count == 0)
        {
            return null;
        }
        SkinPreset preset = ScriptableObject.CreateInstance<SkinPreset>();
        preset.name = owner + "Skins";
        foreach (var skin in skins)
        {
            preset.Skins.Add(new ItemSkin { Name = skin.Name, Rarity = skin.Rarity, Texture = new Texture2D(64, 64) { name = skin.Name } });
        }
        return preset;
    }

    /// <summary>The boat prefab: active itself in an inactive folder, so it never runs but its clones start active.</summary>
    private static Boat BuildBoatPrefab(Spec spec, Shader boatShader)
    {
        if (spec.Boat == null)
        {
            return null;
        }
        GameObject prefabs = Root("Prefabs", false);
        GameObject boatObject = Node(spec.Boat, prefabs.transform, false);
        GameObject hull = Node("Hull", boatObject.transform, false);
        MeshFilter filter = hull.AddComponent<MeshFilter>();
        filter.mesh = new Mesh { name = spec.Boat };
        MeshRenderer renderer = hull.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = new Material(boatShader) { name = "BoatMaterial" };
        Boat boat = boatObject.AddComponent<Boat>();
        boat.Mesh = filter.mesh;
        boat.SkinMeshPos = new Vector3(0f, -0.2f, 0f);
        boat.SkinMeshRot = new Vector3(0f, 135f, 0f);
        boat.SkinMeshScale = 0.3f;
        boat.SkinPreset = Preset(spec.Boat, spec, "boat");
        boat.Init(renderer);
        if (boat.SkinPreset != null)
        {
            boat.ApplySkin(0);
        }
        return boat;
    }

    private static void BuildSave(Spec spec)
    {
        if (spec.NoSave)
        {
            SaveManager.LoadLocalSave(null);
            return;
        }
        var save = new SaveManager.LocalSaveObject();
        foreach (var owned in spec.Owned)
        {
            if (owned.Key == "boat")
            {
                save.UnlockedBoatSkins.AddRange(owned.Value);
            }
            else
            {
                save.UnlockedItemSkins.Add(new SaveManager.ItemSkinsUnlocked { ID = byte.Parse(owned.Key), SkinsUnlocked = owned.Value });
            }
        }
        SaveManager.LoadLocalSave(save);
    }

    /// <summary>The game's actions, map "Player", each with a keyboard and a controller binding under fixed ids.</summary>
    private static GameObject BuildInput()
    {
        InputActionAsset asset = ScriptableObject.CreateInstance<InputActionAsset>();
        asset.name = "GameInput";
        var map = new InputActionMap("Player");
        asset.AddActionMap(map);
        AddAction(map, "PlayerTab", "<Keyboard>/tab", "<Gamepad>/select", PlayerThinking.ThinkingInput);
        AddAction(map, "Pause", "<Keyboard>/escape", "<Gamepad>/start", PauseManager.Toggle);
        AddAction(map, "Jump", "<Keyboard>/space", "<Gamepad>/buttonSouth");
        AddAction(map, "Interact", "<Keyboard>/e", "<Gamepad>/buttonWest");
        AddAction(map, "Inventory", "<Keyboard>/i", "<Gamepad>/buttonNorth");

        GameObject root = Root("GameInput", false);
        PlayerInput input = root.AddComponent<PlayerInput>();
        input.actions = asset;
        input.SwitchCurrentControlScheme("Keyboard");
        GameInfo.Input = input;
        asset.Enable();
        return root;
    }

    /// <summary>Only the Journal and Pause actions matter here; the others just have their rows in the Controls menu.</summary>
    private static void AddAction(InputActionMap map, string name, string keyboard, string controller, Action perform = null)
    {
        InputAction action = map.AddAction(name, InputActionType.Button);
        map.AddBinding(new InputBinding { id = BindingId(name, "Keyboard"), path = keyboard, groups = "Keyboard", action = name });
        map.AddBinding(new InputBinding { id = BindingId(name, "Controller"), path = controller, groups = "Controller", action = name });
        if (perform != null)
        {
            action.performed += _ => perform();
        }
    }

    /// <summary>The same id in every run, so the game's saved binding overrides keep matching.</summary>
    private static Guid BindingId(string action, string group)
    {
        using (MD5 md5 = MD5.Create())
        {
            return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes("Player/" + action + "/" + group)));
        }
    }

    private static GameObject BuildPlayer(Spec spec, Shader itemShader)
    {
        GameObject root = Root("LocalPlayer", false);
        Player player = root.AddComponent<Player>();
        player.Inventory = Node("Inventory", root.transform, false).AddComponent<PlayerInventory>();
        var material = new Material(itemShader) { name = "ItemMaterial" };
        var held = spec.Inventory.Count > 0 ? spec.Inventory : new List<(byte Id, int Skin, float Cookness)> { (0, 0, 0f) };
        for (int i = 0; i < held.Count; i++)
        {
            GameObject slotObject = Node("Slot" + i, player.Inventory.transform, false);
            GameObject model = Node("Model", slotObject.transform, false);
            MeshFilter filter = model.AddComponent<MeshFilter>();
            MeshRenderer renderer = model.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            InventorySlot slot = slotObject.AddComponent<InventorySlot>();
            slot.Init(filter, renderer);
            player.Inventory.Add(slot);
            slot.SetItem(spec.Inventory.Count > 0 ? GameInfo.IDToItem(held[i].Id) : null, held[i].Skin, held[i].Cookness);
        }
        return root;
    }

    /// <summary>PlayerUI with the main, FX and boss canvases and the Journal (ThinkingUI on its own GameObject).</summary>
    private static GameObject BuildPlayerUI(List<MeshFilter> filters, Camera camera)
    {
        GameObject root = Root("PlayerUI", true);
        PlayerUI playerUI = root.AddComponent<PlayerUI>();
        Canvas main = Node("MainCanvas", root.transform).AddComponent<Canvas>();
        Canvas fx = Node("FXCanvas", root.transform).AddComponent<Canvas>();
        Canvas boss = Node("BossCanvas", root.transform).AddComponent<Canvas>();

        GameObject canvasObject = Node("ThinkingCanvas", root.transform);
        canvasObject.SetActive(false);
        canvasObject.AddComponent<Canvas>().sortingOrder = 5;
        CanvasGroup canvas = canvasObject.AddComponent<CanvasGroup>();
        canvas.alpha = 0f;

        Transform clouds = Node("Clouds", canvasObject.transform).transform;
        var cloudParts = new List<Transform>();
        for (int i = 0; i < 3; i++)
        {
            Transform anchor = Node("CloudAnchor" + i, clouds).transform;
            anchor.localPosition = new Vector3(-300f + 300f * i, 200f - 50f * i, 0f);
            GameObject cloud = Node("Cloud" + i, anchor);
            cloud.AddComponent<Image>();
            cloudParts.Add(cloud.transform);
        }

        GameObject holderObject = Node("Holder", canvasObject.transform);
        CanvasGroup holder = holderObject.AddComponent<CanvasGroup>();
        holder.alpha = 0f;
        Transform h = holderObject.transform;
        Localize(Text("ThinkingText", h, 400f, 48f, new Vector2(0f, 320f)), "Journal.Title");
        TextMeshProUGUI progress = Text("ProgressText", h, 500f, 28f, new Vector2(-300f, 260f));
        TextMeshProUGUI dripProgress = Text("DripProgressText", h, 400f, 24f, new Vector2(300f, 260f));
        TextMeshProUGUI dripChance = Text("DripChanceText", h, 300f, 24f, new Vector2(300f, 225f));
        LocalizeStringEvent close = Localize(Text("CloseText", h, 300f, 24f, new Vector2(0f, -340f)), "Game.Close");
        close.enabled = false;
        for (int direction = -1; direction <= 1; direction += 2)
        {
            int step = direction;
            GameObject arrow = Node(step < 0 ? "PrevButton" : "NextButton", h);
            ((RectTransform)arrow.transform).anchoredPosition = new Vector2(step * 450f, -300f);
            Button button = arrow.AddComponent<Button>();
            button.targetGraphic = arrow.AddComponent<Image>();
            button.onClick.AddListener(() => PlayerUI.ScrollThinkingPage(step));
        }

        Transform slotsHolder = Node("Slots", h).transform;
        slotsHolder.gameObject.AddComponent<HorizontalLayoutGroup>();
        var slots = new List<JournalSlot>();
        for (int i = 0; i < filters.Count; i++)
        {
            GameObject slotObject = Node("Slot" + i, slotsHolder);
            ((RectTransform)slotObject.transform).sizeDelta = new Vector2(200f, 260f);
            RawImage image = Node("Image", slotObject.transform).AddComponent<RawImage>();
            image.texture = GameInfo.JournalTexture;
            TextMeshProUGUI name = Text("NameText", slotObject.transform, 190f, 24f, new Vector2(0f, -90f));
            TextMeshProUGUI worth = Text("WorthText", slotObject.transform, 190f, 20f, new Vector2(0f, -115f));
            TextMeshProUGUI bait = Text("BaitText", slotObject.transform, 190f, 18f, new Vector2(0f, -138f));
            TextMeshProUGUI dripLabel = Text("DripText", slotObject.transform, 80f, 18f, new Vector2(70f, 100f));
            Localize(dripLabel, "Journal.Drip");
            DripText drip = dripLabel.gameObject.AddComponent<DripText>();
            dripLabel.gameObject.SetActive(false);
            JournalSlot slot = slotObject.AddComponent<JournalSlot>();
            slot.Init(filters[i], name, worth, bait, image, drip);
            slots.Add(slot);
        }

        var curveX = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.25f, 8f), new Keyframe(0.5f, 0f), new Keyframe(0.75f, -8f), new Keyframe(1f, 0f));
        var curveY = new AnimationCurve(new Keyframe(0f, 4f), new Keyframe(0.5f, -4f), new Keyframe(1f, 4f));
        ThinkingUI thinking = Node("ThinkingUI", root.transform).AddComponent<ThinkingUI>();
        thinking.Init(canvas, holder, progress, dripProgress, dripChance, close, cloudParts, curveX, curveY, slots, camera);
        playerUI.Init(thinking, main, fx, boss);
        return root;
    }

    private static TextMeshProUGUI Text(string name, Transform parent, float width, float fontSize, Vector2 position)
    {
        GameObject node = Node(name, parent);
        var rect = (RectTransform)node.transform;
        rect.sizeDelta = new Vector2(width, fontSize * 1.4f);
        rect.anchoredPosition = position;
        TextMeshProUGUI text = node.AddComponent<TextMeshProUGUI>();
        text.fontSize = fontSize;
        return text;
    }

    private static LocalizeStringEvent Localize(TextMeshProUGUI text, string key)
    {
        LocalizeStringEvent localize = text.gameObject.AddComponent<LocalizeStringEvent>();
        localize.StringReference = new LocalizedString(LocalizationManager.Table, key);
        return localize;
    }

    /// <summary>A root built inactive, so its behaviours wake only once Build has wired them.</summary>
    private static GameObject Root(string name, bool ui)
    {
        GameObject root = ui ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        root.SetActive(false);
        return root;
    }

    private static GameObject Node(string name, Transform parent, bool ui = true)
    {
        GameObject node = ui ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        node.transform.SetParent(parent, false);
        return node;
    }
}
