using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SkinCollection
{
    /// <summary>
    /// Index is the skin's position in the preset's list, the same byte the save stores in its
    /// unlock lists.
    /// </summary>
    public sealed class SkinEntry
    {
        public byte Index;
        public string Name;
        public Rarity Rarity;
        public bool Owned;
        // Index 0 is the default skin, which the slot machine never gives out.
        public bool Unobtainable => Index != 0 && Rarity == Rarity.Default;
    }

    public sealed class SkinGroup
    {
        public string Name;
        public byte ItemId;
        public bool IsBoat;
        public List<int> Islands = new List<int>(); // slot machines where it can drop
        public List<SkinEntry> Skins = new List<SkinEntry>();     // display order
        /// <summary>
        /// Unobtainable skins are left out of both counts. With five skins, one of them
        /// unobtainable, owning the default and the unobtainable one gives 1/4.
        /// </summary>
        public int OwnedCount => Skins.Count(s => s.Owned && !s.Unobtainable);
        public int TotalCount => Skins.Count(s => !s.Unobtainable);
    }

    public static class SkinCatalog
    {
        // All Item ids are 1-byte enum values, so 255 is free for the boat.
        public const byte BoatItemId = 255;
        // Scattered Bow (id 86) unlocks from the Bow Loot Chest on the Atlas, not a slot machine.
        public const int BowIsland = 0;

        // The island of each slot machine and the Item ids it can give; used to list
        // where each group can drop.
        private static readonly (int Island, byte[] Items)[] SlotMachines =
        {
            (1, new byte[] { 57, 63 }),                         // The Lesser Isle
            (2, new byte[] { 63, 66, 61, 68, BoatItemId }),     // Trinket Ridge (includes the boat)
            (3, new byte[] { 66, 69, 61, 68, BoatItemId }),     // Backwater Bayou (includes the boat)
            (4, new byte[] { 61, 69, 70, BoatItemId }),         // Windy Islet (includes the boat)
            (5, new byte[] { 61, 54, 70, BoatItemId }),         // Uncharted Lagoon (includes the boat)
            (BowIsland, new byte[] { 86 }),                     // The Bow, Scattered Bow loot chest (not a slot machine)
        };
        /// <summary>
        /// Groups are ordered by their position here. Ids not listed go last, keeping among
        /// themselves the order Build added them in.
        /// </summary>
        private static readonly byte[] DisplayOrder = { BoatItemId, 61, 57, 63, 66, 68, 69, 70, 54, 86 };

        /// <summary>
        /// Reads a private static field. If it can't be found or no save is loaded, GetLocalSave
        /// returns null and only the default skins count as owned.
        /// </summary>
        private static readonly FieldInfo CurLocalSaveField = AccessTools.Field(typeof(SaveManager), "_curLocalSave");

        public static SaveManager.LocalSaveObject GetLocalSave()
        {
            return CurLocalSaveField?.GetValue(null) as SaveManager.LocalSaveObject;
        }

        /// <summary>One group per item that has skin presets, plus the boat. Ownership read from the save.</summary>
        public static List<SkinGroup> Build()
        {
            var save = GetLocalSave();
            var groups = new List<SkinGroup>();

            Item[] items = null;
            // If this getter throws, only the item groups are lost and the boat group is still
            // built.
            try { items = GameInfo.ItemWithSkinsforCommands; }
            catch (Exception e) { Plugin.Log.LogWarning("GameInfo.ItemWithSkinsforCommands unavailable: " + e.Message); }
            if (items != null)
            {
                foreach (var item in items)
                {
                    if (item == null || item.SkinPreset == null) continue;
                    // An item with no entry in the save gets a null list, so only its default skin
                    // is owned.
                    var unlocked = save?.UnlockedItemSkins?.FirstOrDefault(s => s.ID == item.ID)?.SkinsUnlocked;
                    groups.Add(MakeGroup(GetItemName(item), item.ID, false, item.SkinPreset, unlocked));
                }
            }

            var boat = FindBoat();
            // The boat group is added only when FindBoat turns up a boat with a preset.
            if (boat != null && boat.SkinPreset != null)
                groups.Add(MakeGroup(GetBoatName(), BoatItemId, true, boat.SkinPreset, save?.UnlockedBoatSkins));

            return groups.OrderBy(g =>
                {
                    int i = Array.IndexOf(DisplayOrder, g.ItemId);
                    return i >= 0 ? i : int.MaxValue;
                })
                .ToList();
        }

        private static SkinGroup MakeGroup(string name, byte itemId, bool isBoat, SkinPreset preset,
                                           ICollection<byte> unlocked)
        {
            var group = new SkinGroup
            {
                Name = name,
                ItemId = itemId,
                IsBoat = isBoat,
                Islands = SlotMachines.Where(m => m.Items.Contains(itemId)).Select(m => m.Island).ToList(),
            };
            var skins = preset.Skins;
            for (int i = 0; i < skins.Count; i++)
            {
                var s = skins[i];
                group.Skins.Add(new SkinEntry
                {
                    Index = (byte)i,
                    Name = s.Name,
                    Rarity = s.Rarity,
                    // index 0 is always the owned default even when not present in the save
                    Owned = i == 0 || (unlocked != null && unlocked.Contains((byte)i)),
                });
            }
            // After this sort the list position no longer matches Index, so use Index to match
            // skins against the save.
            group.Skins = group.Skins.OrderBy(RarityOrder).ThenBy(s => s.Index).ToList();
            return group;
        }

        // The default skin first, then the rarities in order, then everything else last
        private static int RarityOrder(SkinEntry skin)
        {
            // Index 0 comes first whatever its rarity. Other Default-rarity skins fall to the last
            // bucket, the same skins Unobtainable flags.
            if (skin.Index == 0) return 0; // the owned default skin
            switch (skin.Rarity)
            {
                case Rarity.Common: return 1;
                case Rarity.Rare: return 2;
                case Rarity.Legendary: return 3;
                default: return 4;
            }
        }

        private static string GetItemName(Item item)
        {
            try
            {
                var name = item.GetName();
                if (!string.IsNullOrEmpty(name)) return name;
            }
            catch (Exception) { }
            // Falls back to the Unity object name when the localized name is empty or the lookup
            // throws.
            return item.name;
        }

        private static string GetBoatName()
        {
            try
            {
                var s = LocalizationManager.BoatLocalized?.GetLocalizedString();
                if (!string.IsNullOrEmpty(s)) return s;
            }
            catch (Exception) { }
            return "Boat";
        }

        /// <summary>
        /// The live boat, or else the spawn manager's boat prefab, or else any loaded Boat.
        /// </summary>
        public static Boat FindBoat()
        {
            if (BoatManager.Boat != null) return BoatManager.Boat;
            var spawnManager = UnityEngine.Object.FindAnyObjectByType<SpawnManager>();
            if (spawnManager != null)
            {
                var prefab = BoatPrefabField?.GetValue(spawnManager) as Boat;
                if (prefab != null) return prefab;
            }
            // This returns null when no Boat is loaded at all, and Build then leaves out the boat
            // group.
            return Resources.FindObjectsOfTypeAll<Boat>().FirstOrDefault();
        }

        private static readonly FieldInfo BoatPrefabField = AccessTools.Field(typeof(SpawnManager), "_boatPrefab");

        public static void LogSummary(ManualLogSource log)
        {
            var save = GetLocalSave();
            if (save == null) log.LogWarning("Local save not loaded (SaveManager._curLocalSave is null)");
            else
            {
                // Prints the save's ids and unlocked indices as stored, before any sorting.
                log.LogInfo("Raw save: " +
                    string.Join(" | ", save.UnlockedItemSkins.Select(s => s.ID + ":[" + string.Join(",", s.SkinsUnlocked) + "]")) +
                    " | boat:[" + string.Join(",", save.UnlockedBoatSkins) + "]");
            }
            var groups = Build();
            int owned = 0, total = 0;
            foreach (var g in groups)
            {
                owned += g.OwnedCount;
                total += g.TotalCount;
                log.LogInfo(string.Format("{0} (id {1}{2}): {3}/{4}, islands [{5}]",
                    g.Name, g.ItemId, g.IsBoat ? ", boat" : "", g.OwnedCount, g.TotalCount,
                    string.Join(",", g.Islands)));
                foreach (var s in g.Skins)
                    log.LogInfo(string.Format("    [{0}] {1,2} {2} ({3}){4}",
                        s.Owned ? "x" : " ", s.Index, s.Name, s.Rarity, s.Unobtainable ? " - unobtainable" : ""));
            }
            // Totals sum the group counts, so unobtainable skins are excluded here too.
            log.LogInfo(string.Format("Total: {0}/{1} obtainable skins in {2} groups", owned, total, groups.Count));
        }
    }
}
