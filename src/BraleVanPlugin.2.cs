/*
 * Adds a set of custom cauldron foods to the game through BepInEx and Jotunn. Awake defers the
 * work until Jotunn reports that vanilla prefabs exist. RegisterFoods then takes the
 * FoodDefinition list from CreateFoodDefinitions and passes each entry to RegisterFood.
 * RegisterFood clones a vanilla base prefab, overwrites its food stats and sets an icon decoded
 * from an embedded PNG by LoadEmbeddedIcon. The registered flag, together with unsubscribing in
 * the finally block, makes registration run at most once per session. The first item that fails
 * stops the loop, and items added before it stay registered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace BraleVan
{
    /// <summary>
    /// Jotunn's network check requires every peer to run this mod, with versions compared down to
    /// the minor component, because the new items must exist on all sides.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class BraleVanPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx uses this GUID as the plugin identity, so changing it makes the plugin count as
        /// a different mod.
        /// </summary>
        public const string PluginGuid = "com.rentabex.foods";
        public const string PluginName = "BraleVan";
        public const string PluginVersion = "1.0.2";

        /// <summary>
        /// This flag becomes true only after every food has been added, and it guards against a
        /// second pass.
        /// </summary>
        private bool registered;

        private void Awake()
        {
            // Registration waits for this event because CustomItem clones a vanilla prefab by name
            // and the recipes name vanilla items, so neither can be resolved earlier.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterFoods;
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        private void RegisterFoods()
        {
            if (registered) return;

            try
            {
                var foods = CreateFoodDefinitions();
                for (int i = 0; i < foods.Count; i++) RegisterFood(foods[i]);
                // If an exception occurs earlier in the try block, this line is skipped and the
                // flag stays false.
                registered = true;
                Logger.LogInfo("Registered " + foods.Count + " Bralevan with custom embedded icons.");
            }
            catch (Exception ex)
            {
                Logger.LogError("BraleVan registration failed: " + ex);
            }
            finally
            {
                // The handler is removed on success and on failure alike, so a later raise of the
                // event never calls back in, and a failed run is not retried.
                PrefabManager.OnVanillaPrefabsAvailable -= RegisterFoods;
            }
        }

        /// <summary>
        /// Builds a Jotunn item from one definition. Any error thrown here propagates to
        /// RegisterFoods and stops the remaining foods.
        /// </summary>
        private void RegisterFood(FoodDefinition food)
        {
            var cfg = new ItemConfig();
            cfg.Name = food.Name;
            cfg.Description = food.Description;
            cfg.CraftingStation = food.Station;
            cfg.Amount = food.CraftAmount;
            cfg.Enabled = true;

            for (int i = 0; i < food.Requirements.Count; i++)
            {
                var r = food.Requirements[i];
                // The trailing 0 adds no extra cost per upgrade level.
                cfg.AddRequirement(r.Item, r.Amount, 0);
            }

            // The item is a clone of BasePrefab under the new name Prefab, so it inherits the
            // model and any field not overwritten below.
            var custom = new CustomItem(food.Prefab, food.BasePrefab, cfg);
            // These assignments go to the clone's shared item data after construction, replacing
            // the base food's values. For Hunter's Broth they set health 35, stamina 28, burn time
            // 1200 and regen 2.
            custom.ItemDrop.m_itemData.m_shared.m_food = food.Health;
            custom.ItemDrop.m_itemData.m_shared.m_foodStamina = food.Stamina;
            custom.ItemDrop.m_itemData.m_shared.m_foodBurnTime = food.Duration;
            custom.ItemDrop.m_itemData.m_shared.m_foodRegen = food.Regen;
            custom.ItemDrop.m_itemData.m_shared.m_maxStackSize = food.Stack;
            custom.ItemDrop.m_itemData.m_shared.m_weight = food.Weight;

            Sprite iconSprite = LoadEmbeddedIcon(food.IconResource);
            // When the icon can't be loaded, m_icons is left unchanged, so the item keeps whatever
            // icons came with the cloned base prefab.
            if (iconSprite != null)
                custom.ItemDrop.m_itemData.m_shared.m_icons = new Sprite[] { iconSprite };

            // A rejected item is raised as an exception so the catch in RegisterFoods logs it and
            // no further foods are attempted.
            if (!ItemManager.Instance.AddItem(custom))
                throw new Exception("Jotunn rejected item " + food.Prefab);

            Logger.LogInfo("Added " + food.Name + " (" + food.Prefab + ")");
        }

        /// <summary>
        /// Returns a sprite, or null when the resource is missing, can't be decoded or loading
        /// throws. It reports through warnings and never throws to its caller.
        /// </summary>
        private Sprite LoadEmbeddedIcon(string logicalName)
        {
            // The resource name must match the assembly's default namespace plus folder path, so
            // "HuntersBroth" resolves to BraleVan.Icons.HuntersBroth.png.
            string resourceName = "BraleVan.Icons." + logicalName + ".png";

            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        Logger.LogWarning("Embedded icon not found: " + resourceName);
                        return null;
                    }

                    // The buffer is sized from the stream length. Read may return fewer bytes than
                    // asked for, so the loop keeps reading. The break on zero stops an early end
                    // of stream from looping forever.
                    byte[] bytes = new byte[stream.Length];
                    int offset = 0;
                    while (offset < bytes.Length)
                    {
                        int read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read <= 0) break;
                        offset += read;
                    }

                    // The 2x2 size is only a starting value, because LoadImage resizes the texture
                    // to the decoded image. The final false disables mipmaps.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    texture.name = logicalName + "_Icon";
                    // Clamp keeps pixels from wrapping around the icon's edges.
                    texture.wrapMode = TextureWrapMode.Clamp;

                    if (!texture.LoadImage(bytes))
                    {
                        Logger.LogWarning("Could not decode icon: " + resourceName);
                        // The texture is destroyed on a failed decode so the unused texture
                        // doesn't stay in memory.
                        UnityEngine.Object.Destroy(texture);
                        return null;
                    }

                    texture.Apply(false, false);
                    // The sprite covers the whole decoded texture, with a centred pivot and 100
                    // pixels per unit.
                    Sprite sprite = Sprite.Create(
                        texture,
                        new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f),
                        100f);
                    sprite.name = logicalName + "_Icon";
                    return sprite;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failed loading icon " + resourceName + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Each entry's arguments run: prefab, base prefab, icon resource, display name,
        /// description, health, stamina, duration, regen, stack size, weight, station and crafted
        /// amount. Hunter's Broth, for example, clones DeerStew, stacks to 10, weighs 1 and yields
        /// 1 per craft.
        /// </summary>
        private List<FoodDefinition> CreateFoodDefinitions()
        {
            List<FoodDefinition> list = new List<FoodDefinition>();

            list.Add(new FoodDefinition("Rentabex_HuntersBroth", "DeerStew", "HuntersBroth", "Hunter's Broth", "A warming venison broth for hunters returning from the wilds.",
                35f, 28f, 1200f, 2f, 10, 1f, "piece_cauldron", 1)
                .Require("CookedDeerMeat", 1).Require("Carrot", 1).Require("Mushroom", 2));

            list.Add(new FoodDefinition("Rentabex_HighlandStew", "DeerStew", "HighlandStew", "Highland Stew", "A thick Highland venison stew made to keep a warrior on his feet.",
                48f, 32f, 1500f, 3f, 10, 1f, "piece_cauldron", 1)
                .Require("CookedDeerMeat", 2).Require("Carrot", 2).Require("Mushroom", 1));

            list.Add(new FoodDefinition("Rentabex_HeatherBerryPudding", "QueensJam", "HeatherBerryPudding", "Heather Berry Pudding", "Sweet berries and honey mashed into a travelling pudding.",
                26f, 50f, 1200f, 2f, 10, 0.5f, "piece_cauldron", 1)
                .Require("Raspberry", 4).Require("Blueberries", 4).Require("Honey", 2));

            list.Add(new FoodDefinition("Rentabex_Haggis", "Sausages", "RentabexHaggis", "Rentabex Haggis", "A fearless mix of entrails, turnip and thistle. Better than it sounds.",
                65f, 28f, 1800f, 4f, 10, 1f, "piece_cauldron", 1)
                .Require("Entrails", 4).Require("Turnip", 2).Require("Thistle", 2));

            list.Add(new FoodDefinition("Rentabex_DraugrStew", "Sausages", "DraugrStew", "Draugr Stew", "Dark, rich and slightly suspicious. Nobody asks what went into the pot.",
                70f, 24f, 1800f, 4f, 10, 1f, "piece_cauldron", 1)
                .Require("Entrails", 2).Require("Turnip", 2).Require("Bloodbag", 1));

            list.Add(new FoodDefinition("Rentabex_WolfOnionStew", "WolfJerky", "WolfOnionStew", "Wolf & Onion Stew", "Rich mountain wolf simmered with onions until the cold becomes somebody else's problem.",
                78f, 30f, 1800f, 5f, 10, 1f, "piece_cauldron", 1)
                .Require("WolfMeat", 2).Require("Onion", 2).Require("Mushroom", 1));

            list.Add(new FoodDefinition("Rentabex_MountainBroth", "OnionSoup", "MountainBroth", "Mountain Broth", "A hot broth built for long climbs and frozen nights.",
                55f, 52f, 1800f, 4f, 10, 1f, "piece_cauldron", 1)
                .Require("WolfMeat", 1).Require("Onion", 2).Require("Carrot", 2));

            // This is the only entry that yields 2 per craft and stacks to 20. Each craft uses 8
            // barley flour, 4 honey and 2 cloudberries.
            list.Add(new FoodDefinition("Rentabex_HeatherHoneyLoaf", "Bread", "HeatherHoneyLoaf", "Heather Honey Loaf", "A sweet barley loaf glazed with honey and cloudberries.",
                38f, 75f, 1800f, 4f, 20, 0.5f, "piece_cauldron", 2)
                .Require("BarleyFlour", 8).Require("Honey", 4).Require("Cloudberry", 2));

            list.Add(new FoodDefinition("Rentabex_Cranachan", "QueensJam", "Cranachan", "Queen's Cranachan", "Cloudberries, honey and barley turned into a feast-worthy Highland dessert.",
                42f, 82f, 1800f, 4f, 10, 0.5f, "piece_cauldron", 1)
                .Require("Cloudberry", 6).Require("Honey", 2).Require("BarleyFlour", 2));

            // Here the display name, Rentabex Feast, differs from the prefab and icon names. The
            // recipe has four requirements instead of three.
            list.Add(new FoodDefinition("Rentabex_ClanFeast", "MeatPlatter", "ClanFeast", "Rentabex Feast", "A table-filling meat feast made for an entire warband.",
                95f, 55f, 2100f, 6f, 5, 2f, "piece_cauldron", 1)
                .Require("LoxMeat", 2).Require("HareMeat", 2).Require("ChickenMeat", 2).Require("BarleyFlour", 4));

            list.Add(new FoodDefinition("Rentabex_OdinsSupper", "MisthareSupreme", "OdinsSupper", "Odin's Supper", "A mythic supper fit for the All-Father and the longest of raids.",
                105f, 70f, 2400f, 6f, 5, 2f, "piece_cauldron", 1)
                .Require("HareMeat", 2).Require("MushroomMagecap", 2).Require("MushroomJotunPuffs", 3).Require("Onion", 2));

            return list;
        }

        /// <summary>
        /// Holds one recipe ingredient: a vanilla item prefab name and the count consumed per
        /// craft.
        /// </summary>
        private class FoodRequirement
        {
            public string Item;
            public int Amount;

            public FoodRequirement(string item, int amount)
            {
                Item = item;
                Amount = amount;
            }
        }

        /// <summary>
        /// Plain mutable record of one food's stats and recipe. Requirements starts as an empty
        /// list so Require can append right away.
        /// </summary>
        private class FoodDefinition
        {
            public string Prefab;
            public string BasePrefab;
            public string IconResource;
            public string Name;
            public string Description;
            public float Health;
            public float Stamina;
            public float Duration;
            public float Regen;
            public int Stack;
            public float Weight;
            public string Station;
            public int CraftAmount;
            public List<FoodRequirement> Requirements = new List<FoodRequirement>();

            public FoodDefinition(string prefab, string basePrefab, string iconResource, string name, string description,
                float health, float stamina, float duration, float regen, int stack, float weight,
                string station, int craftAmount)
            {
                Prefab = prefab;
                BasePrefab = basePrefab;
                IconResource = iconResource;
                Name = name;
                Description = description;
                Health = health;
                Stamina = stamina;
                Duration = duration;
                Regen = regen;
                Stack = stack;
                Weight = weight;
                Station = station;
                CraftAmount = craftAmount;
            }

            /// <summary>
            /// Appends an ingredient and returns the same instance so calls can be chained.
            /// Duplicate items are added as separate entries, not merged.
            /// </summary>
            public FoodDefinition Require(string item, int amount)
            {
                Requirements.Add(new FoodRequirement(item, amount));
                return this;
            }
        }
    }
}
