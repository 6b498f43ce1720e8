// Stands in for the game's items and their skins, the boat, the player and inventory, the shaders, the save and GameInfo.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;

public enum Rarity
{
    Default,
    Common,
    Rare,
    Legendary
}

/// <summary>One look of an item or the boat; its texture is what the shaders draw it with.</summary>
[Serializable]
public class ItemSkin
{
    public string Name;
    public Rarity Rarity;
    public Texture Texture;
}

/// <summary>The skins of an item or the boat; a skin's index in Skins is the byte the save stores.</summary>
public class SkinPreset : ScriptableObject
{
    public List<ItemSkin> Skins = new List<ItemSkin>();
}

public class Item : ScriptableObject
{
    public byte ID;
    public SkinPreset SkinPreset;
    public Mesh Mesh;
    public Vector3 InventoryMeshPos;
    public Vector3 InventoryMeshRot;
    public float InventoryMeshScale = 1f;
    public LocalizedString NameLocalized;

    public string GetName()
    {
        return NameLocalized != null ? NameLocalized.GetLocalizedString() : name;
    }
}

public class Boat : MonoBehaviour
{
    public Mesh Mesh;
    public Vector3 SkinMeshPos;
    public Vector3 SkinMeshRot;
    public float SkinMeshScale = 1f;
    public SkinPreset SkinPreset;
    private Renderer _skinRenderer;

    internal void Init(Renderer skinRenderer)
    {
        _skinRenderer = skinRenderer;
    }

    public void ApplySkin(int index)
    {
        ShaderManager.ApplyItemSkin(SkinPreset.Skins[index], _skinRenderer, true);
    }

    private void Awake()
    {
        BoatManager.Boat = this;
    }

    private void OnDestroy()
    {
        if (BoatManager.Boat == this)
        {
            BoatManager.Boat = null;
        }
    }
}

public static class BoatManager
{
    /// <summary>The boat in the world, or null while there is none.</summary>
    public static Boat Boat { get; set; }
}

public class SpawnManager : MonoBehaviour
{
    private Boat _boatPrefab;

    internal void Init(Boat prefab)
    {
        _boatPrefab = prefab;
    }

    public Boat SpawnBoat()
    {
        Boat boat = Instantiate(_boatPrefab);
        boat.name = _boatPrefab.name;
        return boat;
    }
}

public class Player : MonoBehaviour
{
    public static Player LocalPlayer { get; set; }

    public PlayerInventory Inventory;

    private void Awake()
    {
        LocalPlayer = this;
    }

    private void OnDestroy()
    {
        if (LocalPlayer == this)
        {
            LocalPlayer = null;
        }
    }
}

public class PlayerInventory : MonoBehaviour
{
    private List<InventorySlot> _itemSlots = new List<InventorySlot>();

    internal void Add(InventorySlot slot)
    {
        _itemSlots.Add(slot);
    }
}

/// <summary>A hotbar slot: its model is drawn with the item shader, in the held item's skin.</summary>
public class InventorySlot : MonoBehaviour
{
    private Renderer _renderer;
    private MeshFilter _filter;

    internal void Init(MeshFilter filter, Renderer renderer)
    {
        _filter = filter;
        _renderer = renderer;
    }

    public void SetItem(Item item, int skin, float cookness)
    {
        _filter.mesh = item != null ? item.Mesh : null;
        if (item != null && item.SkinPreset != null && skin < item.SkinPreset.Skins.Count)
        {
            ShaderManager.ApplyItemSkin(item.SkinPreset.Skins[skin], _renderer, false);
        }
        _renderer.material.SetFloat(ShaderManager.CooknessID, cookness);
    }
}

public class ShaderManager : MonoBehaviour
{
    public const string ItemShaderName = "Game/Item";
    public const string BoatShaderName = "Game/Boat";

    public static readonly int UseSkinID = Shader.PropertyToID("_UseSkin");
    public static readonly int CooknessID = Shader.PropertyToID("_Cookness");
    public static readonly int SkinTextureID = Shader.PropertyToID("_SkinTex");
    public static readonly int BoatSkinTextureID = Shader.PropertyToID("_BoatSkinTex");

    private static ShaderManager _instance;
    private Shader _defaultShader;
    private Shader _boatShader;

    /// <summary>How far the Journal has faded in; the world is dimmed by it.</summary>
    public static float ThinkingAlpha { get; private set; }

    internal void Init(Shader defaultShader, Shader boatShader)
    {
        _defaultShader = defaultShader;
        _boatShader = boatShader;
    }

    private void Awake()
    {
        _instance = this;
    }

    private void OnDestroy()
    {
        if (_instance == this)
        {
            _instance = null;
        }
        ThinkingAlpha = 0f;
    }

    public static void SetThinkingAlpha(float alpha)
    {
        ThinkingAlpha = alpha;
    }

    /// <summary>
    /// Gives the renderer its own copy of its material showing the skin: the item shader takes the
    /// skin in _SkinTex, the boat shader in _BoatSkinTex.
    /// </summary>
    public static void ApplyItemSkin(ItemSkin skin, Renderer renderer, bool boat)
    {
        if (skin == null || renderer == null || renderer.sharedMaterial == null)
        {
            return;
        }
        Material material = renderer.material;
        material.SetTexture(boat ? BoatSkinTextureID : SkinTextureID, skin.Texture);
        material.SetFloat(UseSkinID, 1f);
    }
}

public static class SaveManager
{
    [Serializable]
    public class ItemSkinsUnlocked
    {
        public byte ID;
        public List<byte> SkinsUnlocked = new List<byte>();
    }

    [Serializable]
    public class LocalSaveObject
    {
        public List<ItemSkinsUnlocked> UnlockedItemSkins = new List<ItemSkinsUnlocked>();
        public List<byte> UnlockedBoatSkins = new List<byte>();
    }

    private static LocalSaveObject _curLocalSave;

    public static void LoadLocalSave(LocalSaveObject save)
    {
        _curLocalSave = save;
    }
}

public static class GameInfo
{
    public static PlayerInput Input;
    public static Item[] ItemWithSkinsforCommands = new Item[0];
    /// <summary>Every item of the world, with skins or not.</summary>
    public static List<Item> Items = new List<Item>();
    /// <summary>The fish and creatures of the Journal, in its order.</summary>
    public static List<Creature> Creatures = new List<Creature>();
    public static RenderTexture JournalTexture;
    public static float DripChance = 1f;

    public static readonly Color OrangeColor = new Color(1f, 0.6f, 0.1f);
    public static readonly Color CommonColor = new Color(0.55f, 0.85f, 0.45f);
    public static readonly Color RareColor = new Color(0.35f, 0.6f, 1f);
    public static readonly Color LegendaryColor = new Color(0.95f, 0.75f, 0.2f);

    public static Item IDToItem(byte id)
    {
        return Items.FirstOrDefault(i => i != null && i.ID == id);
    }
}

public static class LocalizationManager
{
    public const string Table = "Game";

    public static LocalizedString BoatLocalized = new LocalizedString(Table, "Game.Boat");
    /// <summary>"Close {0}", with the key's name as the argument.</summary>
    public static LocalizedString CloseLocalized = new LocalizedString(Table, "Game.Close");
}
