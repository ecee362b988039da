/*
 * Builds a fresh game world for each test: item and constant definitions in GameBalance.Me, a
 * world holding a home zone and a far zone, and the console redirected into a log that tests read.
 * Tests add chests and zombies through the helpers and then call Load. Load resets
 * SharedStorageBridge's static state and loads the plug-ins through the Chainloader. Dispose
 * unloads them, restores the console and deletes the config folder. All of this lives in statics
 * and on the console, so the assembly turns off parallel test runs to keep tests from overwriting
 * each other's world.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using GK2.SharedStorage;
using GK2.ZombieLogistics;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GK2.ZombieLogistics.Tests
{
    /// <summary>
    /// A small world on the game stand-in: a home zone and a far zone, each empty until a test adds
    /// chests, and the caretaker's loading time of 1.5. Each test loads SharedStorage's replacement
    /// and the plug-in through the Chainloader stand-in, as the host does, and unloads them after.
    /// </summary>
    public abstract class World : IDisposable
    {
        /// <summary>
        /// WriteConfig puts its files here, under the working directory. Dispose deletes the whole
        /// folder, so no test sees another's config.
        /// </summary>
        protected static readonly string ConfigFolder = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
        protected readonly WorldZoneData Home = new WorldZoneData("home");
        /// <summary>
        /// Far lies 100 along x, so its chests sit apart from the home zone's.
        /// </summary>
        protected readonly WorldZoneData Far = new WorldZoneData("far") { pos = new Vector3(100f, 0f, 0f) };
        /// <summary>
        /// Collects everything written to Console while a test runs; Log returns it as one string.
        /// </summary>
        private readonly StringWriter log = new StringWriter();
        /// <summary>
        /// Keeps the console writer from construction so Dispose can put it back.
        /// </summary>
        private readonly TextWriter console = Console.Out;

        protected World()
        {
            // A new GameBalance for each test, so chest definitions added by earlier tests do not
            // carry over.
            GameBalance.Me = new GameBalance();
            foreach (string id in new[] { "berry", "seed_red", "seed_blue", "log", "stone" })
            {
                GameBalance.Me.data.Add(new ItemDef { id = id });
            }
            // boulder is the only item marked Big.
            GameBalance.Me.data.Add(new ItemDef { id = "boulder", itemSize = ItemSize.Big });
            // The seed_star group resolves to the red and blue seed definitions added above.
            GameBalance.Me.starGroupItemsCache["seed_star"] = new List<ItemDef> { Def("seed_red"), Def("seed_blue") };
            // The caretaker's loading time, stored as text; tests pass the same 1.5 to the pickup
            // step.
            GameBalance.Me.data.Add(new ConstDef { id = "zombie_caretaker_picking_up_time", StringValue = "1.5" });
            MainGame.WorldData = new WorldData();
            MainGame.WorldData.zones.Add(Home);
            MainGame.WorldData.zones.Add(Far);
            Console.SetOut(log);
        }

        protected string Log
        {
            get { return log.ToString(); }
        }

        protected static ItemDef Def(string id)
        {
            return GameBalance.Me.GetData<ItemDef>(id);
        }

        // Loads the plug-ins with the bridge not yet ready and no log line throttled, as on a fresh start.
        protected static void Load(params Type[] plugins)
        {
            // The private field is found by name through reflection. If it is renamed in
            // SharedStorageBridge, GetField returns null and this line throws.
            typeof(SharedStorageBridge).GetField("ready", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            foreach (string limiter in new[] { "WarningRateLimiter", "ErrorRateLimiter", "VerboseRateLimiter" })
            {
                // Each limiter is replaced by a new one, so lines throttled in an earlier test are
                // written again here.
                typeof(SharedStorageBridge).GetField(limiter, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new LogRateLimiter(30000, 256));
            }
            // With no types given, SharedStorage is loaded first, then ZombieLogistics.
            Chainloader.Load(plugins.Length == 0 ? new[] { typeof(SharedStoragePlugin), typeof(ZombieLogisticsPlugin) } : plugins);
        }

        protected static void WriteConfig(string guid, string text)
        {
            Directory.CreateDirectory(ConfigFolder);
            // The file is named after the plug-in GUID plus .cfg; tests write it before calling
            // Load.
            File.WriteAllText(Path.Combine(ConfigFolder, guid + ".cfg"), text);
        }

        internal static ZombieLogisticsSettings Settings
        {
            // Reads the plug-in's static settings, so setting a value here acts on the plug-in
            // that Load started.
            get { return ZombieLogisticsPlugin.Settings; }
        }

        protected static List<string> PatchOwners()
        {
            // Lists each Harmony owner that has at least one patch on any method, each owner once.
            return Harmony.GetAllPatchedMethods().SelectMany(method => Harmony.GetPatchInfo(method).Owners).Distinct().ToList();
        }

        // A chest of its own kind, accepting every item unless it is blacklisted, at x along the zone.
        protected WgoData Chest(WorldZoneData zone, string id, float x, params object[] stock)
        {
            WGODef definition = new WGODef { id = id };
            // The whitelist takes every ItemDef present at this moment; OfType skips the chest
            // definitions added earlier.
            definition.inventoryWhiteList.AddRange(GameBalance.Me.data.OfType<ItemDef>());
            GameBalance.Me.data.Add(definition);
            // The chest sits x along from the zone's position.
            WgoData chest = Register(new WgoData(id) { Position = new Vector3(zone.pos.x + x, 0f, 0f), Inventory = new Inventory(50) });
            // stock is read in pairs of item id and count, so ("berry", 2, "log", 1) adds 2
            // berries and 1 log. An odd length or a wrong type throws.
            for (int i = 0; i < stock.Length; i += 2)
            {
                chest.Inventory.Data.items.Add(new Item((string)stock[i], (int)stock[i + 1]));
            }
            // Adding the chest to the zone's multi-inventory list is what places it among that
            // zone's containers.
            zone.MultiInventoryWgoDatas.Add(chest);
            return chest;
        }

        protected static int Count(WgoData chest, string itemId)
        {
            return chest.Inventory.Data.GetTotalCountInInventory(itemId);
        }

        protected ZombieWgoData Zombie(string role)
        {
            // Each zombie gets its own station at (0, 0, -5) and a worker inventory, and belongs
            // to Home. Calling this twice with one role gives two zombies with the same id.
            WgoData station = Register(new WgoData(role + "_station") { Position = new Vector3(0f, 0f, -5f) });
            return Register(new ZombieWgoData("zombie_" + role, Home, station) { WorkerInventory = new Inventory(10) });
        }

        protected static T Register<T>(T wgo) where T : WgoData
        {
            // Objects not added here are unknown to the world. The hard-stop test relies on this
            // to make a delivery target that cannot be reached.
            MainGame.WorldData.wgos.Add(wgo);
            return wgo;
        }

        public void Dispose()
        {
            // Unloads the plug-ins started by Load, then restores the console and removes any
            // config written during the test.
            Chainloader.Unload();
            Console.SetOut(console);
            if (Directory.Exists(ConfigFolder))
            {
                Directory.Delete(ConfigFolder, true);
            }
        }
    }
}
