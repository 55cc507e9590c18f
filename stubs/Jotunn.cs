// Stand-in for Jotunn, the modding library: the game's prefabs as the host hands them over, the
// cloned items that mods make from them and the item manager that keeps what mods add. Only what
// the plugin and the host's part use.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount;

        public RequirementConfig(string item, int amount) { Item = item; Amount = amount; }
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public string CraftingStation;
        public int Amount;
        public bool Enabled;
        public List<RequirementConfig> Requirements = new List<RequirementConfig>();

        public void AddRequirement(string item, int amount, int amountPerLevel)
        {
            Requirements.Add(new RequirementConfig(item, amount));
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public ItemDrop ItemDrop;
        public ItemConfig Config;

        public CustomItem(string name, string basePrefab, ItemConfig itemConfig)
        {
            Config = itemConfig;
            ItemDrop baseItem;
            // Where the game has no such prefab, ItemDrop stays null.
            if (!PrefabManager.Prefabs.TryGetValue(basePrefab, out baseItem)) return;
            ItemDrop = new ItemDrop();
            ItemDrop.name = name;
            ItemDrop.m_itemData.m_shared = baseItem.m_itemData.m_shared.Clone();
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        // The game's prefabs by name, as the host adds them.
        public static Dictionary<string, ItemDrop> Prefabs = new Dictionary<string, ItemDrop>();

        public static event Action OnVanillaPrefabsAvailable;

        // Called by the host once the game has loaded its prefabs.
        public static void VanillaPrefabsAvailable()
        {
            if (OnVanillaPrefabsAvailable != null) OnVanillaPrefabsAvailable();
        }
    }

    public class ItemManager
    {
        public static readonly ItemManager Instance = new ItemManager();

        // What mods added, in order, for the host to read.
        public List<CustomItem> Items = new List<CustomItem>();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem.ItemDrop == null) return false;
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i].ItemDrop.name == customItem.ItemDrop.name) return false;
            }
            Items.Add(customItem);
            return true;
        }
    }
}
