/*
 * Each test runs the plugin the way the host does, asserting on the log text the plugin writes to
 * the console and on the item manager's list. The constructor resets the shared static prefab
 * table and item list and captures console output, so no state carries over between tests.
 * AddBaseDishes and PrefabManager.VanillaPrefabsAvailable stand in for the game supplying its
 * dishes, and the order of these calls against LoadPlugin decides when foods get registered. The
 * tests check stats, recipes, icons and a missing icon, and that a repeated event or a failure
 * partway through never adds foods a second time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace BraleVan.Tests
{
    // The stand-ins keep the game's state in statics, as the game does, so each test starts a new
    // game and reads the plugin's log from the console. The tests of one class run one at a time.
    public class BraleVanPluginTests
    {
        private readonly StringWriter log = new StringWriter();
        /// <summary>
        /// This holds the manager's own list by reference, so the Clear below and every later count
        /// see exactly what the plugin adds.
        /// </summary>
        private readonly List<CustomItem> items = ItemManager.Instance.Items;

        public BraleVanPluginTests()
        {
            PrefabManager.Prefabs.Clear();
            items.Clear();
            // Plugin log lines such as "[Info: BraleVan] ..." go to this writer, so assertions
            // search its text.
            Console.SetOut(log);
        }

        /// <summary>
        /// Names passed in are skipped, and with no arguments all eight dishes are added. Entries
        /// are set by name, so calling this again fills in a dish that was skipped without creating
        /// duplicates.
        /// </summary>
        private static void AddBaseDishes(params string[] missing)
        {
            string[] dishes = { "DeerStew", "QueensJam", "Sausages", "WolfJerky", "OnionSoup", "Bread", "MeatPlatter", "MisthareSupreme" };
            foreach (string name in dishes)
            {
                if (Array.IndexOf(missing, name) >= 0) continue;
                ItemDrop dish = new ItemDrop();
                dish.name = name;
                dish.m_itemData.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f) };
                PrefabManager.Prefabs[name] = dish;
            }
        }

        // As the host does: creates the plugin and runs its private Awake, as Unity does.
        private static BraleVanPlugin LoadPlugin()
        {
            BraleVanPlugin plugin = new BraleVanPlugin();
            typeof(BraleVanPlugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
            return plugin;
        }

        private int LinesWith(string text)
        {
            // This counts occurrences, not lines: splitting on the text gives one more piece than
            // there are matches, so "x] Added a] Added b" splits into 3 pieces and returns 2.
            return log.ToString().Split(new[] { text }, StringSplitOptions.None).Length - 1;
        }

        [Fact]
        public void LoadsAndWaitsForTheGamesPrefabs()
        {
            // Loading happens before any dishes exist, so the item list must stay empty until the
            // event fires.
            LoadPlugin();
            Assert.Contains("[Info: BraleVan] BraleVan 1.0.4 loaded.", log.ToString());
            Assert.Empty(items);

            AddBaseDishes();
            PrefabManager.VanillaPrefabsAvailable();
            // Eight base dishes yield eleven foods.
            Assert.Equal(11, items.Count);
        }

        [Fact]
        public void RegistersEachFoodWithItsStatsAndRecipe()
        {
            AddBaseDishes();
            LoadPlugin();
            PrefabManager.VanillaPrefabsAvailable();

            Assert.Equal(11, LinesWith("] Added "));
            Assert.Contains("[Info: BraleVan] Registered 11 Bralevan with custom embedded icons.", log.ToString());
            // Index 7 depends on registration order; the icon test's list shows HeatherHoneyLoaf
            // eighth.
            CustomItem loaf = items[7];
            ItemDrop.ItemData.SharedData shared = loaf.ItemDrop.m_itemData.m_shared;
            Assert.Equal("Rentabex_HeatherHoneyLoaf", loaf.ItemDrop.name);
            // The boxed values compare by type as well as value, so the stack size must stay the
            // int 20 while the others are floats.
            Assert.Equal(new object[] { 30f, 55f, 1500f, 3f, 20, .5f }, new object[] { shared.m_food, shared.m_foodStamina, shared.m_foodBurnTime, shared.m_foodRegen, shared.m_maxStackSize, shared.m_weight });
            Assert.Equal(new object[] { "Heather Honey Loaf", "piece_cauldron", 2, true }, new object[] { loaf.Config.Name, loaf.Config.CraftingStation, loaf.Config.Amount, loaf.Config.Enabled });
            List<string> requirements = new List<string>();
            foreach (RequirementConfig requirement in loaf.Config.Requirements) requirements.Add(requirement.Item + " " + requirement.Amount);
            Assert.Equal(new[] { "BarleyFlour 8", "Honey 4", "Cloudberry 2" }, requirements);
        }

        [Fact]
        public void GivesEachFoodItsEmbeddedIcon()
        {
            AddBaseDishes();
            LoadPlugin();
            PrefabManager.VanillaPrefabsAvailable();

            string[] icons = { "HuntersBroth", "HighlandStew", "HeatherBerryPudding", "RentabexHaggis", "DraugrStew", "WolfOnionStew", "MountainBroth", "HeatherHoneyLoaf", "Cranachan", "ClanFeast", "OdinsSupper" };
            for (int i = 0; i < icons.Length; i++)
            {
                Sprite icon = items[i].ItemDrop.m_itemData.m_shared.m_icons[0];
                Assert.Equal(icons[i] + "_Icon", icon.name);
                // The 64x64 size differs from the 32x32 placeholders, which shows the icon came
                // from the plugin and was not taken from the base dish.
                Assert.Equal(new[] { 64, 64 }, new[] { icon.texture.width, icon.texture.height });
                Assert.Equal(64f, icon.rect.width);
            }
        }

        [Fact]
        public void MissingIconWarnsAndLoadsNothing()
        {
            // LoadEmbeddedIcon is a private instance method; the warning shows it builds the
            // resource name "BraleVan.Icons.<name>.png".
            MethodInfo loadIcon = typeof(BraleVanPlugin).GetMethod("LoadEmbeddedIcon", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.Null(loadIcon.Invoke(LoadPlugin(), new object[] { "Missing" }));
            Assert.Contains("[Warning: BraleVan] Embedded icon not found: BraleVan.Icons.Missing.png", log.ToString());
        }

        [Fact]
        public void SecondEventAddsNothing()
        {
            AddBaseDishes();
            LoadPlugin();
            PrefabManager.VanillaPrefabsAvailable();
            // A second event must not register the foods again.
            PrefabManager.VanillaPrefabsAvailable();

            Assert.Equal(11, items.Count);
            Assert.Equal(11, LinesWith("] Added "));
            Assert.DoesNotContain("registration failed", log.ToString());
        }

        [Fact]
        public void RefusedItemKeepsEarlierFoodsAndIsNotRetried()
        {
            AddBaseDishes();
            // Another mod already holds the second food's name.
            ItemManager.Instance.AddItem(new CustomItem("Rentabex_HighlandStew", "DeerStew", new ItemConfig()));
            LoadPlugin();
            PrefabManager.VanillaPrefabsAvailable();
            // The repeated event checks that registration is not retried after the failure.
            PrefabManager.VanillaPrefabsAvailable();

            Assert.Contains("[Error: BraleVan] BraleVan registration failed: System.Exception: Jotunn rejected item Rentabex_HighlandStew", log.ToString());
            Assert.Equal(1, LinesWith("registration failed"));
            // HuntersBroth, the first food, was added before HighlandStew was refused, and no
            // later food was attempted.
            Assert.Equal(new[] { "Rentabex_HighlandStew", "Rentabex_HuntersBroth" }, new[] { items[0].ItemDrop.name, items[1].ItemDrop.name });
            Assert.Equal(2, items.Count);
            Assert.DoesNotContain("Registered", log.ToString());
        }

        [Fact]
        public void MissingBaseDishKeepsEarlierFoodsAndIsNotRetried()
        {
            // Sausages is left out, so the first event fails partway through after three foods;
            // adding the dishes and firing again still leaves three.
            AddBaseDishes("Sausages");
            LoadPlugin();
            PrefabManager.VanillaPrefabsAvailable();
            AddBaseDishes();
            PrefabManager.VanillaPrefabsAvailable();

            Assert.Contains("[Error: BraleVan] BraleVan registration failed: System.NullReferenceException", log.ToString());
            Assert.Equal(1, LinesWith("registration failed"));
            Assert.Equal(3, items.Count);
            Assert.Equal(3, LinesWith("] Added "));
        }
    }
}
