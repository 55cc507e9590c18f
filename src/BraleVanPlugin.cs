/*
 * Adds a set of custom cauldron foods to the game through Jotunn once the vanilla prefabs have
 * loaded. Awake hooks RegisterFoods to PrefabManager's vanilla-prefab event. RegisterFoods takes
 * the fixed list from CreateFoodDefinitions and passes each entry to RegisterFood. RegisterFood
 * clones a base prefab, overwrites its food stats, attaches an icon decoded from an embedded PNG
 * and hands the item to ItemManager. A throw from any item skips the foods after it and is logged,
 * and the handler unsubscribes itself either way.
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
    /// Jotunn checks this mod on every connecting peer and requires peers to match up to the minor
    /// part of PluginVersion.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class BraleVanPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.rentabex.foods";
        public const string PluginName = "BraleVan";
        public const string PluginVersion = "1.0.4";

        /// <summary>
        /// Set only after every food has been added, so a failed pass leaves it false.
        /// </summary>
        private bool registered;

        private void Awake()
        {
            // Registration waits for this event because each food clones a vanilla base prefab
            // such as DeerStew, which must already exist.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterFoods;
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        private void RegisterFoods()
        {
            // Guards against a second run if the event fires again before the unsubscribe in the
            // finally block takes effect.
            if (registered) return;

            try
            {
                List<FoodDefinition> foods = CreateFoodDefinitions();
                // Foods register in list order, and an exception from one stops the loop, so later
                // foods are never added.
                for (int i = 0; i < foods.Count; i++) RegisterFood(foods[i]);
                registered = true;
                Logger.LogInfo("Registered " + foods.Count + " Bralevan with custom embedded icons.");
            }
            catch (Exception ex)
            {
                Logger.LogError("BraleVan registration failed: " + ex);
            }
            finally
            {
                // Unsubscribing in finally means a failed registration is not retried on later
                // raises of the event.
                PrefabManager.OnVanillaPrefabsAvailable -= RegisterFoods;
            }
        }

        private void RegisterFood(FoodDefinition food)
        {
            ItemConfig config = new ItemConfig();
            config.Name = food.Name;
            config.Description = food.Description;
            config.CraftingStation = food.Station;
            config.Amount = food.CraftAmount;
            config.Enabled = true;
            // Recipe requirements keep the order in which the definition chained its Require
            // calls.
            for (int i = 0; i < food.Requirements.Count; i++)
            {
                FoodRequirement requirement = food.Requirements[i];
                config.AddRequirement(requirement.Item, requirement.Amount, 0);
            }

            // The new item is a copy of BasePrefab under the name food.Prefab, with the recipe
            // described by config.
            CustomItem custom = new CustomItem(food.Prefab, food.BasePrefab, config);
            // These shared-data values replace the stats copied from the base prefab, so each food
            // keeps only its appearance and model.
            custom.ItemDrop.m_itemData.m_shared.m_food = food.Health;
            custom.ItemDrop.m_itemData.m_shared.m_foodStamina = food.Stamina;
            custom.ItemDrop.m_itemData.m_shared.m_foodBurnTime = food.Duration;
            custom.ItemDrop.m_itemData.m_shared.m_foodRegen = food.Regen;
            custom.ItemDrop.m_itemData.m_shared.m_maxStackSize = food.Stack;
            custom.ItemDrop.m_itemData.m_shared.m_weight = food.Weight;

            Sprite icon = LoadEmbeddedIcon(food.IconResource);
            // When the icon fails to load, the item keeps the icons it inherited from the base
            // prefab.
            if (icon != null) custom.ItemDrop.m_itemData.m_shared.m_icons = new[] { icon };

            // The exception reaches RegisterFoods, which logs it and abandons the remaining foods.
            if (!ItemManager.Instance.AddItem(custom)) throw new Exception("Jotunn rejected item " + food.Prefab);
            Logger.LogInfo("Added " + food.Name + " (" + food.Prefab + ")");
        }

        private Sprite LoadEmbeddedIcon(string logicalName)
        {
            // Manifest names are case-sensitive. For example, "HuntersBroth" must be embedded as
            // BraleVan.Icons.HuntersBroth.png.
            string resourceName = "BraleVan.Icons." + logicalName + ".png";
            // Every failure path returns null instead of throwing, so a bad icon never blocks item
            // registration.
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

                    // The buffer is sized from the stream's length, and the loop repeats because a
                    // single Read may return fewer bytes than requested.
                    byte[] pngData = new byte[stream.Length];
                    int offset = 0;
                    while (offset < pngData.Length)
                    {
                        int read = stream.Read(pngData, offset, pngData.Length - offset);
                        // A read of zero ends the loop early, leaving the rest of the buffer as
                        // zeros for LoadImage to reject or accept.
                        if (read <= 0) break;
                        offset += read;
                    }

                    // The 2x2 size is a placeholder, since LoadImage resizes the texture to the
                    // PNG's own dimensions.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    texture.name = logicalName + "_Icon";
                    texture.wrapMode = TextureWrapMode.Clamp;
                    if (!texture.LoadImage(pngData))
                    {
                        Logger.LogWarning("Could not decode icon: " + resourceName);
                        // The texture is destroyed here because no sprite will reference it.
                        UnityEngine.Object.Destroy(texture);
                        return null;
                    }
                    // Uploads the pixels without generating mipmaps and leaves the texture
                    // readable.
                    texture.Apply(false, false);
                    // The sprite covers the whole texture with a centred pivot at 100 pixels per
                    // unit, so a 64x64 PNG yields a 0.64-unit sprite.
                    Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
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
        /// Constructor arguments run prefab, base prefab, icon name, display name, description,
        /// health, stamina, duration, regen, stack, weight, station, craft amount. For example,
        /// Hunter's Broth gives 35 health, 30 stamina, 1200 duration and 2 regen, stacks to 10 and
        /// weighs 1. It is made at the cauldron one at a time from 1 CookedDeerMeat, 1 Carrot and 2
        /// Mushroom.
        /// </summary>
        private List<FoodDefinition> CreateFoodDefinitions()
        {
            List<FoodDefinition> foods = new List<FoodDefinition>();
            foods.Add(new FoodDefinition("Rentabex_HuntersBroth", "DeerStew", "HuntersBroth", "Hunter's Broth", "A warming venison broth for hunters returning from the wilds.", 35f, 30f, 1200f, 2f, 10, 1f, "piece_cauldron", 1).Require("CookedDeerMeat", 1).Require("Carrot", 1).Require("Mushroom", 2));
            foods.Add(new FoodDefinition("Rentabex_HighlandStew", "DeerStew", "HighlandStew", "Highland Stew", "A thick Highland venison stew made to keep a warrior on his feet.", 45f, 25f, 1500f, 2f, 10, 1f, "piece_cauldron", 1).Require("CookedDeerMeat", 2).Require("Carrot", 2).Require("Mushroom", 1));
            foods.Add(new FoodDefinition("Rentabex_HeatherBerryPudding", "QueensJam", "HeatherBerryPudding", "Heather Berry Pudding", "Sweet berries and honey mashed into a travelling pudding.", 25f, 45f, 1200f, 2f, 10, .5f, "piece_cauldron", 1).Require("Raspberry", 4).Require("Blueberries", 4).Require("Honey", 2));
            // The icon name RentabexHaggis differs from the prefab's suffix, so the embedded file
            // must be named BraleVan.Icons.RentabexHaggis.png.
            foods.Add(new FoodDefinition("Rentabex_Haggis", "Sausages", "RentabexHaggis", "Rentabex Haggis", "A fearless mix of entrails, turnip and thistle. Better than it sounds.", 50f, 30f, 1500f, 3f, 10, 1f, "piece_cauldron", 1).Require("Entrails", 4).Require("Turnip", 2).Require("Thistle", 2));
            foods.Add(new FoodDefinition("Rentabex_DraugrStew", "Sausages", "DraugrStew", "Draugr Stew", "Dark, rich and slightly suspicious. Nobody asks what went into the pot.", 55f, 25f, 1500f, 3f, 10, 1f, "piece_cauldron", 1).Require("Entrails", 2).Require("Turnip", 2).Require("Bloodbag", 1));
            foods.Add(new FoodDefinition("Rentabex_WolfOnionStew", "WolfJerky", "WolfOnionStew", "Wolf & Onion Stew", "Rich mountain wolf simmered with onions until the cold becomes somebody else's problem.", 60f, 30f, 1800f, 3f, 10, 1f, "piece_cauldron", 1).Require("WolfMeat", 2).Require("Onion", 2).Require("Mushroom", 1));
            foods.Add(new FoodDefinition("Rentabex_MountainBroth", "OnionSoup", "MountainBroth", "Mountain Broth", "A hot broth built for long climbs and frozen nights.", 40f, 45f, 1500f, 3f, 10, 1f, "piece_cauldron", 1).Require("WolfMeat", 1).Require("Onion", 2).Require("Carrot", 2));
            // The only recipe yielding 2 per craft, and the only food stacking to 20.
            foods.Add(new FoodDefinition("Rentabex_HeatherHoneyLoaf", "Bread", "HeatherHoneyLoaf", "Heather Honey Loaf", "A sweet barley loaf glazed with honey and cloudberries.", 30f, 55f, 1500f, 3f, 20, .5f, "piece_cauldron", 2).Require("BarleyFlour", 8).Require("Honey", 4).Require("Cloudberry", 2));
            foods.Add(new FoodDefinition("Rentabex_Cranachan", "QueensJam", "Cranachan", "Queen's Cranachan", "Cloudberries, honey and barley turned into a feast-worthy Highland dessert.", 40f, 60f, 1800f, 3f, 10, .5f, "piece_cauldron", 1).Require("Cloudberry", 6).Require("Honey", 2).Require("BarleyFlour", 2));
            // The only entry besides Odin's Supper with four ingredients; both stack to 5 and
            // weigh 2.
            foods.Add(new FoodDefinition("Rentabex_ClanFeast", "MeatPlatter", "ClanFeast", "Rentabex Feast", "A table-filling meat feast made for an entire warband.", 65f, 45f, 1800f, 4f, 5, 2f, "piece_cauldron", 1).Require("LoxMeat", 2).Require("HareMeat", 2).Require("ChickenMeat", 2).Require("BarleyFlour", 4));
            foods.Add(new FoodDefinition("Rentabex_OdinsSupper", "MisthareSupreme", "OdinsSupper", "Odin's Supper", "A mythic supper fit for the All-Father and the longest of raids.", 70f, 50f, 1800f, 4f, 5, 2f, "piece_cauldron", 1).Require("HareMeat", 2).Require("MushroomMagecap", 2).Require("MushroomJotunPuffs", 3).Require("Onion", 2));
            return foods;
        }

        /// <summary>
        /// One ingredient line of a recipe: an item prefab name and how many of it are consumed.
        /// </summary>
        private class FoodRequirement
        {
            public string Item;
            public int Amount;
            public FoodRequirement(string item, int amount) { Item = item; Amount = amount; }
        }

        /// <summary>
        /// Holds everything RegisterFood needs for one food: identity, display text, food stats,
        /// recipe station, yield and ingredients.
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
            /// <summary>
            /// Initialized at declaration so Require can be chained directly on a freshly
            /// constructed definition.
            /// </summary>
            public List<FoodRequirement> Requirements = new List<FoodRequirement>();

            public FoodDefinition(string prefab, string basePrefab, string iconResource, string name, string description,
                float health, float stamina, float duration, float regen, int stack, float weight, string station, int craftAmount)
            {
                Prefab = prefab; BasePrefab = basePrefab; IconResource = iconResource;
                Name = name; Description = description; Health = health; Stamina = stamina;
                Duration = duration; Regen = regen; Stack = stack; Weight = weight;
                Station = station; CraftAmount = craftAmount;
            }
            /// <summary>
            /// Returns the same instance so ingredient calls can be chained in one expression, as
            /// CreateFoodDefinitions does.
            /// </summary>
            public FoodDefinition Require(string item, int amount) { Requirements.Add(new FoodRequirement(item, amount)); return this; }
        }
    }
}
