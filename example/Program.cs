// The host's part: loads the plugin as BepInEx does, hands it the game's base dishes as the game
// does, then prints every item that the item manager holds.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BraleVan.Example
{
    public static class Program
    {
        public static void Main()
        {
            // Every type in the BraleVan assembly is scanned, and only types marked with
            // BepInPlugin are created and started; the null check below skips the rest.
            foreach (Type type in Assembly.Load("BraleVan").GetTypes())
            {
                BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                if (info == null) continue;
                Console.WriteLine("Loading " + info.Name + " " + info.Version);
                // Awake is private; Unity calls it by name.
                object plugin = Activator.CreateInstance(type);
                type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
            }

            // The plugin is started before these dishes exist, and the tests show that it adds no
            // foods until the event below runs.
            string[] dishes = { "DeerStew", "QueensJam", "Sausages", "WolfJerky", "OnionSoup", "Bread", "MeatPlatter", "MisthareSupreme" };
            foreach (string name in dishes)
            {
                ItemDrop dish = new ItemDrop();
                dish.name = name;
                // Each dish gets one blank 32x32 sprite named after the dish. A food that kept its
                // base dish's icon would therefore print that dish's name and 32x32 below, where
                // its own embedded icon prints as 64x64.
                Sprite icon = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
                icon.name = name;
                dish.m_itemData.m_shared.m_icons = new[] { icon };
                PrefabManager.Prefabs[name] = dish;
            }
            // This tells the plugin that the base dishes are ready, and the plugin registers its
            // foods with ItemManager at this point.
            PrefabManager.VanillaPrefabsAvailable();

            foreach (CustomItem item in ItemManager.Instance.Items)
            {
                ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
                Sprite icon = shared.m_icons[0];
                List<string> requirements = new List<string>();
                // Requirements print as "Item Amount" pairs joined by commas, for example
                // "BarleyFlour 8, Honey 4, Cloudberry 2" for the honey loaf.
                foreach (RequirementConfig requirement in item.Config.Requirements) requirements.Add(requirement.Item + " " + requirement.Amount);
                Console.WriteLine(item.ItemDrop.name + " \"" + item.Config.Name + "\": health " + shared.m_food + ", stamina " + shared.m_foodStamina
                    + ", burn " + shared.m_foodBurnTime + "s, regen " + shared.m_foodRegen + ", stack " + shared.m_maxStackSize + ", weight " + shared.m_weight
                    + ", icon " + icon.name + " " + icon.rect.width + "x" + icon.rect.height + ", " + item.Config.Amount + " at " + item.Config.CraftingStation
                    + " from " + string.Join(", ", requirements));
            }
        }
    }
}
