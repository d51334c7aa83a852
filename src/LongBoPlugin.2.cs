/*
 * Adds eight staff weapons to the game's item database by cloning an existing staff prefab,
 * restyling its mesh and generating a recipe for each entry in Defs. Harmony hooks on the item
 * database, network scene, crafting UI and item wake all lead into Publish or ShowOnMenu. These
 * build the items once materials exist, fill recipes as materials load, and bind the recipes to
 * crafting stations. Static flags such as ItemsReady, WorldReady, BoundDb and BoundScene record
 * which database and scene instances the staffs are attached to, so repeated hook calls redo only
 * the missing work. Leaving a world detaches the items without destroying them, so AttachExisting
 * can reuse them on the next database; ForgetItems destroys and resets everything when a rebuild
 * is needed.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace LongBo
{
    /// <summary>
    /// The soft dependency lets BepInEx load this plugin after the Shogun plugin id when that
    /// plugin is installed, without requiring it.
    /// </summary>
    [BepInPlugin(Guid, "Long Bō", "1.1.33")]
    [BepInDependency("Azatoth.ShogunEras", BepInDependency.DependencyFlags.SoftDependency)]
    public class LongBoPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so every patch from this plugin shares one owner.
        /// </summary>
        public const string Guid = "dev.longbo.polearms";
        static ManualLogSource Log;
        static ConfigFile Cfg;
        static ConfigEntry<float> DamageMultiplier;
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Guards Awake so a second plugin instance does not apply every patch again.
        /// </summary>
        static bool Patched;
        /// <summary>
        /// True once every made staff is listed in the database held in BoundDb; reset when that
        /// database instance changes.
        /// </summary>
        static bool ItemsReady;
        /// <summary>
        /// True once recipes were bound to stations and prefabs were registered with the scene held
        /// in BoundScene.
        /// </summary>
        static bool WorldReady;
        static bool LoggedItemList;
        static bool WarnedWait;
        static bool WarnedStations;
        /// <summary>
        /// Set while RefreshItemHashes invokes the database's register method, which is itself
        /// patched; AfterItemList returns at once while it is set, so the postfix cannot re-enter.
        /// </summary>
        static bool InRegisters;
        /// <summary>
        /// True when the last EnsureItems produced at least one staff.
        /// </summary>
        static bool ItemsMade;
        /// <summary>
        /// Records whether the current staffs were cloned from a found Bō prefab rather than a
        /// fallback staff, so EnsureItems can rebuild once a real Bō appears.
        /// </summary>
        static bool FromShogun;
        /// <summary>
        /// Set by the ZNetScene/ZNet Awake postfix; from then on EnsureItems may clone a fallback
        /// staff when no Bō prefab exists.
        /// </summary>
        static bool LatePass;
        /// <summary>
        /// Inactive parent kept across scene loads; clones made under it stay inactive in the
        /// hierarchy, so their components do not run as live objects.
        /// </summary>
        static GameObject PrefabRoot;
        /// <summary>
        /// One record per built staff, tying the clone, its recipe and its definition together;
        /// ForgetItems is the only place that clears it.
        /// </summary>
        static readonly List<Made> MadeItems = new List<Made>();
        /// <summary>
        /// Clone prefabs keyed by definition id, used to restore the drop prefab on spawned
        /// instances and to fill the item hash table.
        /// </summary>
        static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Tier table. Group picks the station list: "dragon", "clan", or anything else for the
        /// workbench list. SkipIfShogunBo drops a tier when a Bō prefab is the clone source. Extra
        /// names a damage type and, for some tiers, a hit status. Each Req gives a material, its
        /// base amount and its per-level amount.
        /// </summary>
        static readonly BoDef[] Defs = new BoDef[]
        {
            new BoDef { Id = "BBL_BoWood", Name = "Traveler's Bō", Description = "A long staff of plain wood. Someone walked a long road with it.", Group = "wood", MinLevel = 1, Blunt = 18f, BluntPer = 3f, Pierce = 13f, PiercePer = 2f, Stamina = 9f, Durability = 170f, DurabilityPer = 40f, Block = 12f, Knockback = 30f, Weight = 2.2f, SkipIfShogunBo = true, UseTint = false, Extra = "", ExtraAmt = 0f, ExtraPer = 0f, Reqs = new[] { new Req("Wood", 20, 10), new Req("Resin", 5, 0), new Req("LeatherScraps", 4, 0) } },
            new BoDef { Id = "BBL_BoBronze", Name = "Bronze Bō", Description = "Bronze caps the wood, and a thin ring sits back from the tip. The first metal a clan will trust.", Group = "clan", MinLevel = 2, Blunt = 28f, BluntPer = 3f, Pierce = 12f, PiercePer = 1.5f, Stamina = 12f, Durability = 220f, DurabilityPer = 50f, Block = 16f, Knockback = 35f, Weight = 2.5f, UseTint = true, Tint = new Color(0.72f, 0.48f, 0.22f, 1f), Extra = "", ExtraAmt = 0f, ExtraPer = 0f, Reqs = new[] { new Req("FineWood", 8, 0), new Req("Bronze", 10, 5), new Req("LeatherScraps", 2, 0) } },
            new BoDef { Id = "BBL_BoIron", Name = "Iron Bō", Description = "Iron on the ends, and a cord the swamp has stained. The poison in it deepens as the staff is raised.", Group = "clan", MinLevel = 3, Blunt = 40f, BluntPer = 4f, Pierce = 15f, PiercePer = 1.5f, Stamina = 12f, Durability = 250f, DurabilityPer = 50f, Block = 28f, Knockback = 40f, Weight = 2.6f, UseTint = true, Tint = new Color(0.42f, 0.44f, 0.46f, 1f), Extra = "Poison", ExtraAmt = 10f, ExtraPer = 2f, Reqs = new[] { new Req("RoundLog", 8, 0), new Req("Iron", 16, 8), new Req("DeerHide", 2, 0) } },
            new BoDef { Id = "BBL_BoSilver", Name = "Silver Bō", Description = "A thread of silver set into the bare wood. Spirits know it, and it bites harder when the staff is raised.", Group = "clan", MinLevel = 4, Blunt = 45f, BluntPer = 3f, Pierce = 15f, PiercePer = 2f, Stamina = 12f, Durability = 300f, DurabilityPer = 50f, Block = 36f, Knockback = 45f, Weight = 2.5f, UseTint = true, Tint = new Color(0.78f, 0.8f, 0.84f, 1f), Extra = "Spirit", ExtraAmt = 15f, ExtraPer = 2f, Reqs = new[] { new Req("RoundLog", 6, 0), new Req("Silver", 12, 6), new Req("WolfFang", 2, 0) } },
            new BoDef { Id = "BBL_BoBlackmetal", Name = "Blackmetal Bō", Description = "Dark metal on the ends. The light, such as it is, stays in the cord.", Group = "clan", MinLevel = 4, Blunt = 65f, BluntPer = 5f, Pierce = 25f, PiercePer = 2f, Stamina = 13f, Durability = 350f, DurabilityPer = 50f, Block = 48f, Knockback = 50f, Weight = 2.4f, UseTint = true, Tint = new Color(0.28f, 0.24f, 0.32f, 1f), Extra = "", ExtraAmt = 0f, ExtraPer = 0f, Reqs = new[] { new Req("FineWood", 8, 0), new Req("BlackMetal", 16, 8), new Req("LinenThread", 2, 0) } },
            new BoDef { Id = "BBL_BoStorm", Name = "Storm Bō", Description = "Pale wood of Yggdrasil. The wind on a blow sweeps a foe off their feet.", Group = "dragon", MinLevel = 1, Blunt = 75f, BluntPer = 4f, Pierce = 30f, PiercePer = 2f, Stamina = 14f, Durability = 400f, DurabilityPer = 50f, Block = 58f, Knockback = 75f, Weight = 2.4f, UseTint = true, Tint = new Color(0.28f, 0.55f, 0.50f, 1f), Extra = "Lightning", ExtraAmt = 20f, ExtraPer = 2f, Reqs = new[] { new Req("YggdrasilWood", 8, 0), new Req("Carapace", 12, 6), new Req("Eitr", 4, 0) } },
            new BoDef { Id = "BBL_BoInfernal", Name = "Infernal Bō", Description = "Charred wood and copper caps. The cord still holds the fire.", Group = "dragon", MinLevel = 1, Blunt = 90f, BluntPer = 5f, Pierce = 35f, PiercePer = 2f, Stamina = 15f, Durability = 500f, DurabilityPer = 50f, Block = 70f, Knockback = 55f, Weight = 2.5f, UseTint = true, Tint = new Color(0.75f, 0.32f, 0.14f, 1f), Extra = "Fire", ExtraAmt = 20f, ExtraPer = 2f, Reqs = new[] { new Req("Blackwood", 8, 0), new Req("FlametalNew", 16, 8), new Req("CharredBone", 4, 0) } },
            new BoDef { Id = "BBL_BoRime", Name = "Rime Bō", Description = "Frozen wood, ice at the tips, and frost that caught on the cord and stayed.", Group = "dragon", MinLevel = 1, Blunt = 120f, BluntPer = 5f, Pierce = 45f, PiercePer = 2f, Stamina = 15f, Durability = 500f, DurabilityPer = 50f, Block = 84f, Knockback = 60f, Weight = 2.5f, UseTint = true, Tint = new Color(0.62f, 0.74f, 0.80f, 1f), Extra = "Frost", ExtraAmt = 20f, ExtraPer = 2f, Reqs = new[] { new Req("Frostwood", 10, 0), new Req("Gold", 16, 8), new Req("FrozenFuel", 2, 0) } },
        };
        /// <summary>
        /// While set, ItemDb returns this database instead of ObjectDB.instance, so items go into
        /// the list being built during CopyOtherDB or UpdateRegisters on the menu.
        /// </summary>
        static object TargetDb;
        /// <summary>
        /// Last "prefab:count" signature recorded by AdoptStation.
        /// </summary>
        static string Claimed;
        /// <summary>
        /// Station component adopted last; AdoptStation compares by reference and skips a repeat
        /// visit to the same one.
        /// </summary>
        static object ClaimedStationRef;
        /// <summary>
        /// Station instances learned from the database's other recipes. They are used to point clan
        /// and dragon recipes at the very objects those recipes use, and to match stations by
        /// display name.
        /// </summary>
        static Component ClanKnown;
        static Component DragonKnown;
        /// <summary>
        /// True once LearnFromShogun found at least one station; scanning stops only when ClanKnown
        /// is also set.
        /// </summary>
        static bool LearnedOnce;
        /// <summary>
        /// Keys of stations seen, either claimed or ignored; because it is a set, a repeat visit
        /// adds nothing.
        /// </summary>
        static readonly HashSet<string> SeenStations = new HashSet<string>();
        /// <summary>
        /// Database and scene instances that the ready flags refer to; Publish compares them with
        /// the current instances to notice a new world.
        /// </summary>
        static object BoundDb;
        static object BoundScene;
        /// <summary>
        /// Makes the "Registered" line print once per binding.
        /// </summary>
        static bool Announced;
        /// <summary>
        /// Makes the missing-status warning print once per run.
        /// </summary>
        static bool WarnedStatus;
        /// <summary>
        /// One material line: the item prefab name, the base amount and the extra amount per
        /// quality level.
        /// </summary>
        private class Req { public string Item; public int Amount; public int PerLevel; public Req(string item, int amount, int perLevel) { Item = item; Amount = amount; PerLevel = perLevel; } }
        /// <summary>
        /// Static description of one staff tier: quality 1 stats with per-quality gains, block,
        /// knockback, weight, materials and look options.
        /// </summary>
        private class BoDef
        {
            public string Id, Name, Description, Group, Extra;
            public int MinLevel;
            public float Blunt, BluntPer, Pierce, PiercePer, Stamina, Durability, DurabilityPer, Block, Knockback, Weight, ExtraAmt, ExtraPer;
            public bool SkipIfShogunBo;
            public Color Tint;
            public bool UseTint;
            public Req[] Reqs;
        }
        /// <summary>
        /// Ties a built clone to its generated recipe and its definition.
        /// </summary>
        private class Made
        {
            public GameObject Prefab;
            public object Recipe;
            public BoDef Def;
        }
        /// <summary>
        /// The Conditional attribute removes every call to Trace unless the LONGBO_TRACE symbol is
        /// defined where the call is compiled.
        /// </summary>
        [System.Diagnostics.Conditional("LONGBO_TRACE")]
        static void Trace(string message)
        {
            Log.LogInfo(message);
        }
        /// <summary>
        /// Runs on plugin load: binds the global config entry, then installs each hook once. A hook
        /// whose target type or method is not found is skipped or logged, so the plugin still
        /// loads.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            Cfg = Config;
            DamageMultiplier = Config.Bind("General", "Damage multiplier", 1f, "Scales blunt, pierce, elemental damage, and every per-level gain. 1 is the atgeir sheet. Use the same value on the server and every client.");
            if (Patched) return;
            Patched = true;
            Harmony harmony = new Harmony(Guid);
            PatchObjectList(harmony);
            PatchShutdown(harmony);
            PatchAwake(harmony, "ZNetScene", "AfterZNetScene");
            // ZNetScene.Awake and ZNet.Awake both lead to the same postfix, so whichever wakes
            // later triggers another Publish pass.
            PatchAwake(harmony, "ZNet", "AfterZNetScene");
            PatchVnei(harmony);
            PatchCraftingUi(harmony);
            // The ItemDrop.Awake postfix runs on every item object that wakes, including spawned
            // copies of the staffs.
            Type itemType = AccessTools.TypeByName("ItemDrop");
            MethodInfo itemAwake = itemType == null ? null : AccessTools.Method(itemType, "Awake", null, null);
            if (itemAwake != null)
                harmony.Patch(itemAwake, postfix: new HarmonyMethod(AccessTools.Method(typeof(LongBoPlugin), "AfterItemDropAwake")) { priority = Priority.Last });
        }
        /// <summary>
        /// Wraps the two database rebuild methods so dead entries are purged before they run and
        /// the staffs are added after.
        /// </summary>
        static void PatchObjectList(Harmony harmony)
        {
            Type odb = AccessTools.TypeByName("ObjectDB");
            if (odb == null) return;
            string[] names = { "CopyOtherDB", "UpdateRegisters" };
            for (int n = 0; n < names.Length; n++)
            {
                // FindMethod returns the first overload with this name, whatever its parameters.
                MethodInfo method = FindMethod(odb, names[n]);
                if (method == null) { continue; }
                // Priority.First makes the cleanup prefix run before most other prefixes.
                // Priority.Last makes the postfix run after most others, so it sees the final list.
                harmony.Patch(method, prefix: new HarmonyMethod(AccessTools.Method(typeof(LongBoPlugin), "BeforeItemList")) { priority = Priority.First }, postfix: new HarmonyMethod(AccessTools.Method(typeof(LongBoPlugin), "AfterItemList")) { priority = Priority.Last });
            }
        }
        /// <summary>
        /// Prefers ZNet.Shutdown and falls back to OnDestroy, so the staffs are detached before the
        /// world is torn down.
        /// </summary>
        static void PatchShutdown(Harmony harmony)
        {
            Type znet = AccessTools.TypeByName("ZNet");
            MethodInfo shutdown = FindMethod(znet, "Shutdown");
            if (shutdown == null) shutdown = FindMethod(znet, "OnDestroy");
            if (shutdown == null) Log.LogError("Could not patch ZNet.Shutdown");
            else harmony.Patch(shutdown, prefix: new HarmonyMethod(AccessTools.Method(typeof(LongBoPlugin), "BeforeShutdown")) { priority = Priority.First });
        }

        /// <summary>
        /// Prefix on the database rebuild methods. It removes destroyed entries so the game's own
        /// pass does not touch objects from an unloaded world. Errors are logged rather than
        /// thrown, so the game method still runs.
        /// </summary>
        public static void BeforeItemList(object __instance)
        {
            try { DropDead(__instance); }
            catch (Exception e) { Log.LogError("Long Bō could not clean the item list: " + e.Message); }
        }

        /// <summary>
        /// Prefix on the network shutdown; errors are caught so the shutdown itself continues.
        /// </summary>
        public static void BeforeShutdown()
        {
            try { UnhookWorld(); }
            catch (Exception e) { Log.LogError("Long Bō could not leave the world cleanly: " + e.Message); }
        }

        /// <summary>
        /// Detaches the staffs from the database and scene without destroying them, so MadeItems
        /// still holds live clones and recipes that AttachExisting can add to the next database.
        /// Scene entries are removed only when the list or dictionary holds this very prefab,
        /// compared by reference. Clearing the ready flags and bound instances makes the next
        /// Publish rebuild its bindings from scratch.
        /// </summary>
        static void UnhookWorld()
        {
            object db = Db();
            DropDead(db);
            IList items = db == null ? null : Get(db, "m_items") as IList;
            IList recipes = db == null ? null : Get(db, "m_recipes") as IList;
            foreach (Made made in MadeItems)
            {
                if (made.Def == null) continue;
                RemoveNamed(items, made.Def.Id);
                RemoveNamed(recipes, "Recipe_" + made.Def.Id);
            }
            object zn = ZNetScene();
            IList prefabs = zn == null ? null : Get(zn, "m_prefabs") as IList;
            IDictionary named = zn == null ? null : Get(zn, "m_namedPrefabs") as IDictionary;
            foreach (Made made in MadeItems)
            {
                if (made.Prefab == null) continue;
                if (prefabs != null)
                    for (int i = prefabs.Count - 1; i >= 0; i--) if (prefabs[i] == (object)made.Prefab) prefabs.RemoveAt(i);
                if (named == null) continue;
                object hash = RealHash(made.Prefab.name);
                if (hash != null && named.Contains(hash) && named[hash] == (object)made.Prefab) named.Remove(hash);
            }
            ItemsReady = false;
            WorldReady = false;
            BoundDb = null;
            BoundScene = null;
            Announced = false;
        }

        /// <summary>
        /// Purges destroyed objects from both database lists; does nothing on a null database.
        /// </summary>
        static void DropDead(object db)
        {
            if (db == null) return;
            DropDeadList(Get(db, "m_items") as IList);
            DropDeadList(Get(db, "m_recipes") as IList);
        }

        static void DropDeadList(IList list)
        {
            if (list == null) return;
            // Iterates backwards so RemoveAt does not skip the following entry.
            for (int i = list.Count - 1; i >= 0; i--)
                if (!Alive(list[i])) list.RemoveAt(i);
        }

        /// <summary>
        /// A destroyed Unity object still passes a plain reference check, and reading its name
        /// fails, so the catch treats it as dead. A null or non-Unity object also counts as dead.
        /// </summary>
        static bool Alive(object obj)
        {
            UnityEngine.Object o = obj as UnityEngine.Object;
            // Comparing as object bypasses Unity's overloaded null test, so a destroyed object
            // reaches the name read below.
            if ((object)o == null) return false;
            try { return o.name != null; }
            catch { return false; }
        }

        /// <summary>
        /// Looks up by name only, across public and non-public instance methods; the first match
        /// wins when a name is overloaded.
        /// </summary>
        static MethodInfo FindMethod(Type type, string name)
        {
            if (type == null) return null;
            MethodInfo[] methods = type.GetMethods(Flags);
            for (int i = 0; i < methods.Length; i++)
                if (methods[i].Name == name) return methods[i];
            return null;
        }


        /// <summary>
        /// Postfix on the database rebuild methods. On the menu, where Playing is false, it
        /// attaches the staffs to the database being built so they show there. In a world it runs
        /// the full Publish pass.
        /// </summary>
        public static void AfterItemList(object __instance)
        {
            if (InRegisters) return;
            try
            {
                if (!Playing())
                {
                    // __instance is the database being rebuilt, which may differ from
                    // ObjectDB.instance while CopyOtherDB runs.
                    ShowOnMenu(__instance ?? Db());
                    return;
                }
                Publish();
            }
            catch (Exception e) { Log.LogError("Long Bō item list pass failed: " + e); }
        }

        /// <summary>
        /// Every build step reads and writes the item and recipe lists through this.
        /// </summary>
        static object ItemDb()
        {
            return TargetDb ?? Db();
        }

        /// <summary>
        /// Menu path: points ItemDb at the given database, reuses existing staffs when all are
        /// alive, otherwise builds them, then refreshes hit statuses and hashes. Nothing happens
        /// until base materials exist. The finally block restores ItemDb to ObjectDB.instance even
        /// if a step throws.
        /// </summary>
        static void ShowOnMenu(object db)
        {
            if (db == null || !VanillaReady()) return;
            TargetDb = db;
            try
            {
                if (MadeItems.Count == 0 || !AttachExisting(db))
                    EnsureItems(final: true);
                ApplyAllHitStatus();
                RefreshItemHashes();
            }
            finally { TargetDb = null; }
        }

        /// <summary>
        /// Adds each live made prefab and recipe to the given database unless an entry with that
        /// name is already there. It returns false as soon as a staff has no definition or a
        /// destroyed prefab, which makes the caller rebuild; staffs added before that point stay in
        /// the list.
        /// </summary>
        static bool AttachExisting(object db)
        {
            if (db == null || MadeItems.Count == 0) return false;
            IList items = Get(db, "m_items") as IList;
            IList recipes = Get(db, "m_recipes") as IList;
            if (items == null) return false;
            foreach (Made made in MadeItems)
            {
                if (made.Def == null || !Alive(made.Prefab)) return false;
                // Items match by id ignoring case; recipes match exactly by "Recipe_" plus id.
                if (FindInList(items, made.Def.Id) == null) items.Add(made.Prefab);
                if (recipes != null && Alive(made.Recipe) && !ListHas(recipes, "Recipe_" + made.Def.Id)) recipes.Add(made.Recipe);
            }
            return true;
        }

        /// <summary>
        /// Hooks three points where a crafting station becomes relevant: the recipe list refresh,
        /// the player's current station being set, and a station starting in the world. Each hook
        /// ends in AdoptStation.
        /// </summary>
        static void PatchCraftingUi(Harmony harmony)
        {
            Type inv = AccessTools.TypeByName("InventoryGui");
            if (inv != null)
            {
                string[] names = { "UpdateRecipeList", "UpdateCraftingPanel" };
                for (int n = 0; n < names.Length; n++)
                {
                    MethodInfo method = AccessTools.Method(inv, names[n]);
                    if (method == null) { continue; }
                    harmony.Patch(method, prefix: new HarmonyMethod(AccessTools.Method(typeof(LongBoPlugin), "BeforeRecipeList")) { priority = Priority.First });
                    break;
                }
            }
            Type player = AccessTools.TypeByName("Player");
            MethodInfo setStation = player == null ? null : AccessTools.Method(player, "SetCraftingStation");
            if (setStation != null)
                harmony.Patch(setStation, postfix: new HarmonyMethod(AccessTools.Method(typeof(LongBoPlugin), "AfterSetStation")) { priority = Priority.Last });
            else
                Log.LogWarning("Player.SetCraftingStation was not found. The Shogun forges may not list the staffs.");
            Type station = AccessTools.TypeByName("CraftingStation");
            MethodInfo stationStart = station == null ? null : station.GetMethod("Start", Flags);
            if (stationStart != null)
                harmony.Patch(stationStart, postfix: new HarmonyMethod(AccessTools.Method(typeof(LongBoPlugin), "AfterCraftingStationStart")) { priority = Priority.Last });
        }

        /// <summary>
        /// Postfix on CraftingStation.Start: inactive stations are skipped and live ones are
        /// adopted.
        /// </summary>
        public static void AfterCraftingStationStart(Component __instance)
        {
            try
            {
                if ((object)__instance == null || (object)__instance.gameObject == null) return;
                // activeInHierarchy is read through reflection; if the property is missing, active
                // stays null and the station is treated as visible.
                var live = __instance.gameObject.GetType().GetProperty("activeInHierarchy");
                object active = live == null ? null : live.GetValue(__instance.gameObject, null);
                bool hidden = active is bool && !(bool)active;
                if (hidden) return;
                AdoptStation(__instance);
            }
            catch (Exception e) { Log.LogError("Long Bō forge claim failed: " + e); }
        }

        /// <summary>
        /// Prefix on the recipe list refresh: adopts the local player's current station, if there
        /// is one, before the list is built.
        /// </summary>
        public static void BeforeRecipeList()
        {
            try
            {
                Type player = AccessTools.TypeByName("Player");
                object local = player == null ? null : AccessTools.Field(player, "m_localPlayer")?.GetValue(null);
                if (local == null) return;
                AdoptStation(Get(local, "m_currentStation"));
            }
            catch (Exception e) { Log.LogError("Long Bō station claim failed: " + e); }
        }

        /// <summary>
        /// __0 is the first argument of SetCraftingStation, the station being set, which may be
        /// null.
        /// </summary>
        public static void AfterSetStation(object __0)
        {
            try { AdoptStation(__0); }
            catch (Exception e) { Log.LogError("Long Bō station claim failed: " + e); }
        }

        /// <summary>
        /// Points recipes at a live station that belongs to one of the two Shogun forge prefabs,
        /// then teaches the player about it. The prefab is found from the transform chain, or else
        /// by matching the display name against stations learned from other recipes.
        /// "Forgeshogun_black" takes the dragon group; "Forgeshogun_stone" takes every other group,
        /// including the plain wood tier. A station matching neither is only noted.
        /// </summary>
        static void AdoptStation(object station)
        {
            // With nothing built yet, there is no recipe to point at it.
            if (station == null || MadeItems.Count == 0) return;
            Component comp = station as Component;
            if ((object)comp == null || (object)comp.gameObject == null) return;
            if (ClaimedStationRef == (object)comp) return;
            string prefabName = StationPrefabName(comp.gameObject);
            if (prefabName == null) prefabName = MatchLearned(station);
            if (prefabName == null)
            {
                NoteStation(comp, false);
                return;
            }
            ClaimedStationRef = comp;
            bool dragon = prefabName == "Forgeshogun_black";
            // Example: the stone forge with eight made staffs gives "Forgeshogun_stone:8".
            string signature = prefabName + ":" + MadeItems.Count;
            if (Claimed != signature)
            {
                Claimed = signature;
            }
            NoteStation(comp, true);
            foreach (Made made in MadeItems)
            {
                if ((made.Def.Group == "dragon") != dragon) continue;
                Set(made.Recipe, "m_craftingStation", station);
                Set(made.Recipe, "m_repairStation", station);
            }
            Teach(station);
        }

        /// <summary>
        /// Returns a forge prefab name when the station's m_name equals that of a learned clan or
        /// dragon station, so a station whose own chain carries no forge name can still match. Clan
        /// is tested first.
        /// </summary>
        static string MatchLearned(object station)
        {
            LearnFromShogun();
            string name = Convert.ToString(Get(station, "m_name"));
            if (string.IsNullOrEmpty(name)) return null;
            if ((object)ClanKnown != null && name == Convert.ToString(Get(ClanKnown, "m_name"))) return "Forgeshogun_stone";
            if ((object)DragonKnown != null && name == Convert.ToString(Get(DragonKnown, "m_name"))) return "Forgeshogun_black";
            return null;
        }

        /// <summary>
        /// Learns station instances from the database's other recipes, skipping this plugin's own
        /// "Recipe_BBL_" entries. A station under a black forge prefab becomes DragonKnown, and one
        /// under a stone forge becomes ClanKnown. Failing that, the first station used by a recipe
        /// for a "SER_" item fills ClanKnown. A later recipe under a forge prefab overwrites an
        /// earlier match.
        /// </summary>
        static void LearnFromShogun()
        {
            // Scanning repeats until a clan station is known, even after a dragon station was
            // found.
            if (LearnedOnce && (object)ClanKnown != null) return;
            IList recipes = Get(Db(), "m_recipes") as IList;
            if (recipes == null) return;
            foreach (object rec in recipes)
            {
                // Non-Unity entries get an empty name and are not skipped.
                string recName = rec is UnityEngine.Object ? ((UnityEngine.Object)rec).name : "";
                if (recName != null && recName.StartsWith("Recipe_BBL_")) continue;
                Component station = Get(rec, "m_craftingStation") as Component;
                if ((object)station == null || (object)station.gameObject == null) continue;
                Component item = Get(rec, "m_item") as Component;
                string itemName = (object)item == null || (object)item.gameObject == null ? "" : item.gameObject.name;
                string prefab = StationPrefabName(station.gameObject);
                if (prefab == "Forgeshogun_black") DragonKnown = station;
                else if (prefab == "Forgeshogun_stone") ClanKnown = station;
                else if (itemName.StartsWith("SER_") && (object)ClanKnown == null) ClanKnown = station;
            }
            if ((object)ClanKnown == null && (object)DragonKnown == null) return;
            LearnedOnce = true;
        }

        /// <summary>
        /// Adds the station's display name to the player's known stations and every material of
        /// every made recipe to the known materials, so the recipes count as discovered for this
        /// player.
        /// </summary>
        static void Teach(object station)
        {
            Type player = AccessTools.TypeByName("Player");
            object local = player == null ? null : AccessTools.Field(player, "m_localPlayer")?.GetValue(null);
            // Without a local player the station is no longer counted as adopted, so using it later teaches.
            if (local == null) { ClaimedStationRef = null; return; }
            Remember(Get(local, "m_knownStations"), Convert.ToString(Get(station, "m_name")));
            foreach (Made made in MadeItems)
            {
                Array reqs = Get(made.Recipe, "m_resources") as Array;
                if (reqs == null) continue;
                foreach (object req in reqs)
                {
                    Component mat = Get(req, "m_resItem") as Component;
                    if ((object)mat == null) continue;
                    object shared = Get(Get(mat, "m_itemData"), "m_shared");
                    Remember(Get(local, "m_knownMaterial"), Convert.ToString(Get(shared, "m_name")));
                }
            }
        }

        /// <summary>
        /// Calls the collection's own Contains and Add, found through reflection, so it works for
        /// any collection type that has both; a value already present is left alone.
        /// </summary>
        static void Remember(object collection, string value)
        {
            if (collection == null || string.IsNullOrEmpty(value)) return;
            Type type = collection.GetType();
            MethodInfo has = type.GetMethod("Contains");
            if (has != null && has.Invoke(collection, new object[] { value }) is bool known && known) return;
            MethodInfo add = type.GetMethod("Add");
            if (add != null) add.Invoke(collection, new object[] { value });
        }

        /// <summary>
        /// Builds a key from "claimed " or "ignored ", the transform chain and the station's
        /// m_name.
        /// </summary>
        static void NoteStation(Component station, bool claimed)
        {
            string key = (claimed ? "claimed " : "ignored ") + StationChain(station.gameObject) + " name=" + Get(station, "m_name");
            SeenStations.Add(key);
        }

        /// <summary>
        /// Joins up to six names from the object upward, child first, separated by " / ".
        /// </summary>
        static string StationChain(GameObject go)
        {
            List<string> parts = new List<string>();
            Transform t = go.transform;
            for (int i = 0; i < 6 && (object)t != null; i++)
            {
                parts.Add(t.name);
                var parentProp = t.GetType().GetProperty("parent");
                t = parentProp == null ? null : parentProp.GetValue(t, null) as Transform;
            }
            return string.Join(" / ", parts.ToArray());
        }

        /// <summary>
        /// Walks from the object up through every parent and returns the first name that, cut at
        /// its first "(", equals one of the two forge prefab names. Example:
        /// "Forgeshogun_black(Clone)" becomes "Forgeshogun_black" and matches.
        /// </summary>
        static string StationPrefabName(GameObject go)
        {
            Transform t = go.transform;
            while ((object)t != null)
            {
                string name = t.name;
                int open = name.IndexOf('(');
                if (open >= 0) name = name.Substring(0, open);
                if (name == "Forgeshogun_stone" || name == "Forgeshogun_black") return name;
                var parentProp = t.GetType().GetProperty("parent");
                t = parentProp == null ? null : parentProp.GetValue(t, null) as Transform;
            }
            return null;
        }

        /// <summary>
        /// Adds the named postfix with last priority to the type's Awake, or logs an error when the
        /// type or method is missing.
        /// </summary>
        static void PatchAwake(Harmony harmony, string typeName, string postfix)
        {
            Type type = AccessTools.TypeByName(typeName);
            MethodInfo awake = type == null ? null : AccessTools.Method(type, "Awake");
            if (awake == null)
            {
                Log.LogError("Could not patch " + typeName + ".Awake");
                return;
            }
            MethodInfo post = AccessTools.Method(typeof(LongBoPlugin), postfix);
            harmony.Patch(awake, postfix: new HarmonyMethod(post) { priority = Priority.Last });
        }

        /// <summary>
        /// Hooks an IndexAll method on a type named Indexing in the given namespace, if any loaded
        /// assembly has it, so the staffs are published before that index runs. It does nothing
        /// when the method is absent.
        /// </summary>
        static void PatchVnei(Harmony harmony)
        {
            Type vnei = QuietType("Indexing", "VNEI.Logic");
            MethodInfo index = vnei == null ? null : AccessTools.Method(vnei, "IndexAll");
            if (index == null) return;
            MethodInfo prefix = AccessTools.Method(typeof(LongBoPlugin), "BeforeVneiIndex");
            harmony.Patch(index, prefix: new HarmonyMethod(prefix) { priority = Priority.First });
        }

        /// <summary>
        /// Prefix for that index method; it runs the normal Publish pass.
        /// </summary>
        public static void BeforeVneiIndex()
        {
            try { Publish(); }
            catch (Exception e) { Log.LogError("Long Bō VNEI pass failed: " + e); }
        }

        /// <summary>
        /// Main in-world pass, which any hook may call. It builds and lists the items once per
        /// database and binds stations and registers spawn prefabs once per scene. On every call it
        /// re-applies hit statuses that may have loaded late. Outside a world it does nothing.
        /// </summary>
        static void Publish()
        {
            if (!Playing()) return;
            object db = Db();
            object scene = ZNetScene();
            // A new ObjectDB or ZNetScene instance, as after loading another world, invalidates
            // the matching half.
            if (db != BoundDb) ItemsReady = false;
            if (scene != BoundScene) WorldReady = false;
            // Both halves already bound to these same instances, so this pass only completes
            // recipes whose materials loaded since. This is why Publish can safely be called from
            // several hooks.
            if (ItemsReady && WorldReady) { FillRecipes(); return; }
            if (!ItemsReady)
            {
                // Before LatePass is set by the ZNetScene/ZNet Awake postfix, nothing is built
                // until vanilla materials exist. Once LatePass is set, items are built even
                // without them, and may fall back to another staff model. Nothing is built
                // before the item database wakes.
                if (db == null || (!VanillaReady() && !LatePass)) return;
                EnsureItems(final: true);
                // The items exist but the materials do not, so recipes and readiness wait for a
                // later call.
                if (!VanillaReady()) return;
                FillRecipes();
                RefreshItemHashes();
                // ItemsReady is set only when every made staff is in the current item list; if one
                // is missing, the next pass tries again.
                ItemsReady = Listed();
                if (ItemsReady) BoundDb = db;
            }
            // The world half waits until at least one station prefab is loaded.
            if (!WorldReady && StationsReady())
            {
                BindStations();
                RegisterWorldPrefabs();
                WorldReady = true;
                BoundScene = scene;
            }
            ApplyAllHitStatus();
            if (ItemsReady && WorldReady && !Announced)
            {
                Announced = true;
                Log.LogInfo("Registered " + MadeItems.Count + " staffs.");
            }
        }

        /// <summary>
        /// Postfix on ZNetScene.Awake and ZNet.Awake. In a world it allows fallback cloning from
        /// now on and runs Publish.
        /// </summary>
        public static void AfterZNetScene()
        {
            if (!Playing()) return;
            LatePass = true;
            try { Publish(); }
            catch (Exception e) { Log.LogError("Long Bō world pass failed: " + e); }
        }

        /// <summary>
        /// Counts as in a world when ZNet.instance exists and either has a world object or its
        /// parameterless GetWorldName returns a non-empty name. On the main menu both tests fail,
        /// so this returns false.
        /// </summary>
        static bool Playing()
        {
            Type znet = AccessTools.TypeByName("ZNet");
            PropertyInfo prop = znet == null ? null : AccessTools.Property(znet, "instance");
            object inst = prop == null ? null : prop.GetValue(null, null);
            if (inst == null || znet == null) return false;
            if (Get(inst, "m_world") != null) return true;
            MethodInfo get = znet.GetMethod("GetWorldName", Flags);
            if (get != null && get.GetParameters().Length == 0)
            {
                string world = get.Invoke(inst, null) as string;
                if (!string.IsNullOrEmpty(world)) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the staffs unless a usable set already exists. A set listed in ItemDb is kept,
        /// unless it came from a fallback staff and a Bō prefab has now appeared. An unlisted set
        /// is reattached when possible and is otherwise destroyed and rebuilt. Before LatePass,
        /// building waits for a Bō prefab; after it, the first fallback staff found is cloned
        /// instead.
        /// </summary>
        static void EnsureItems(bool final)
        {
            GameObject source = FindBo();
            bool realBo = (object)source != null;
            if (ItemsMade)
            {
                if (realBo && !FromShogun) ForgetItems();
                else if (!Listed())
                {
                    if (AttachExisting(ItemDb())) return;
                    ForgetItems();
                }
                else return;
            }
            if ((object)source == null && !LatePass) return;
            if ((object)source == null)
            {
                string[] fallback = { "StaffFireball", "StaffIce", "StaffSkeleton", "StaffShield" };
                for (int i = 0; i < fallback.Length && (object)source == null; i++) { source = FindPrefab(fallback[i]); if ((object)source != null) NoteMissingBo(); }
            }
            if ((object)source == null)
            {
                Log.LogError("No staff prefab to clone. Long Bō added nothing.");
                NoteMissingBo();
                return;
            }
            foreach (BoDef def in Defs)
            {
                // With a real Bō as the source the wood tier is skipped, so at most seven staffs
                // are built; with a fallback, all eight can be built.
                if (def.SkipIfShogunBo && realBo) continue;
                try { MakeOne(source, def, realBo); }
                catch (Exception e) { Log.LogError("Failed to add " + def.Name + ": " + e); }
            }
            FromShogun = realBo;
            // ItemsMade stays false when every tier is disabled or failed, so the next call tries
            // again.
            ItemsMade = MadeItems.Count > 0;
            if (ItemsMade) RefreshItemHashes();
        }

        /// <summary>
        /// Rebuilds the requirement array of each recipe whose materials were incomplete, for
        /// example a material from another plugin that loaded after the staffs were built. A recipe
        /// that is still incomplete after the rebuild counts as waiting.
        /// </summary>
        static void FillRecipes()
        {
            if (MadeItems.Count == 0) return;
            int filled = 0, waiting = 0;
            foreach (Made made in MadeItems)
            {
                if (made.Def == null || made.Recipe == null) continue;
                if (!RecipeMissing(made)) continue;
                Array reqs = BuildReqs(made.Def);
                Set(made.Recipe, "m_resources", reqs);
                if (RecipeMissing(made)) waiting++; else filled++;
            }
            if (waiting > 0) NoteItemList();
        }

        /// <summary>
        /// A recipe counts as incomplete if any listed material prefab cannot be found yet, if its
        /// requirement array is shorter than the definition's materials, or if any entry has no
        /// item.
        /// </summary>
        static bool RecipeMissing(Made made)
        {
            foreach (Req req in made.Def.Reqs)
                if (FindPrefab(ResolveItem(req.Item)) == null) return true;
            Array reqs = Get(made.Recipe, "m_resources") as Array;
            // A definition with no materials counts as complete even when it has no array.
            if (reqs == null || reqs.Length < made.Def.Reqs.Length) return made.Def.Reqs.Length > 0;
            foreach (object r in reqs) if (Get(r, "m_resItem") == null) return true;
            return false;
        }

        /// <summary>
        /// Warns only once per session that materials are missing, giving the size of the item
        /// list.
        /// </summary>
        static void NoteItemList()
        {
            if (LoggedItemList) return;
            LoggedItemList = true;
            IList items = Get(Db(), "m_items") as IList;
            int count = items == null ? 0 : items.Count;
            Log.LogWarning("Materials are still missing. The item list has " + count + " entries.");
            if (items == null) return;
            int shown = 0;
            foreach (object obj in items)
            {
                GameObject go = obj as GameObject;
                if ((object)go == null || go.name == null) continue;
                string nm = go.name;
                if (nm.IndexOf("Wood", StringComparison.OrdinalIgnoreCase) < 0
                    && nm.IndexOf("Bronze", StringComparison.OrdinalIgnoreCase) < 0
                    && nm.IndexOf("Iron", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (++shown >= 12) break;
            }
        }
        /// <summary>
        /// Finds the Bō prefab to clone. Exact names are tried first through FindPrefab. Then items
        /// and scene prefabs are scanned in that order, and the first match wins. In the scan, only
        /// names starting with "SER" are considered, names with bokken or kanobo are excluded, and
        /// an entry matches by an "_Bo" suffix, a description containing "long wooden staff", or a
        /// display name containing "Bō".
        /// </summary>
        static GameObject FindBo()
        {
            string[] exact = { "SER_Bo", "SER_BO", "Ser_Bo" };
            for (int i = 0; i < exact.Length; i++)
            {
                GameObject go = FindPrefab(exact[i]);
                if ((object)go != null) return go;
            }
            List<GameObject> all = AllPrefabs();
            for (int i = 0; i < all.Count; i++)
            {
                GameObject go = all[i];
                if ((object)go == null || string.IsNullOrEmpty(go.name)) continue;
                if (go.name.Equals("SER_Bo", StringComparison.OrdinalIgnoreCase)) return go;
                if (!go.name.StartsWith("SER", StringComparison.OrdinalIgnoreCase)) continue;
                if (go.name.IndexOf("bokken", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (go.name.IndexOf("kanobo", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (go.name.EndsWith("_Bo", StringComparison.OrdinalIgnoreCase)) return go;
                Type itemType = AccessTools.TypeByName("ItemDrop");
                Component drop = itemType == null ? null : go.GetComponent(itemType);
                object shared = (object)drop == null ? null : Get(Get(drop, "m_itemData"), "m_shared");
                string desc = Get(shared, "m_description") as string ?? "";
                string disp = Get(shared, "m_name") as string ?? "";
                if (desc.IndexOf("long wooden staff", StringComparison.OrdinalIgnoreCase) >= 0) return go;
                if (disp.IndexOf("Bō", StringComparison.Ordinal) >= 0) return go;
            }
            return null;
        }

        /// <summary>
        /// The item list comes first, then the scene prefabs; a prefab in both lists appears twice.
        /// </summary>
        static List<GameObject> AllPrefabs()
        {
            List<GameObject> seen = new List<GameObject>();
            object db = Db();
            if (db != null) Add(Get(db, "m_items") as IList, ref seen);
            object zn = ZNetScene();
            if (zn != null) Add(Get(zn, "m_prefabs") as IList, ref seen);
            return seen;
        }

        static void NoteMissingBo()
        {
            object zn = ZNetScene();
            IList prefabs = zn == null ? null : Get(zn, "m_prefabs") as IList;
            if (prefabs == null) return;
            int n = 0;
            foreach (object obj in prefabs)
            {
                GameObject go = obj as GameObject;
                if ((object)go == null || go.name == null) continue;
                if (go.name.IndexOf("bo", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (go.name.IndexOf("SER", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (++n >= 12) break;
            }
        }

        /// <summary>
        /// Appends only the GameObject entries of list to seen.
        /// </summary>
        static void Add(IList list, ref List<GameObject> seen)
        {
            if (list == null) return;
            foreach (object obj in list)
            {
                GameObject go = obj as GameObject;
                if ((object)go != null) seen.Add(go);
            }
        }

        /// <summary>
        /// True only when at least one staff exists and each one's id is in ItemDb's item list,
        /// compared ignoring case.
        /// </summary>
        static bool Listed()
        {
            if (MadeItems.Count == 0) return false;
            IList items = Get(ItemDb(), "m_items") as IList;
            if (items == null) return false;
            for (int i = 0; i < MadeItems.Count; i++)
            {
                if (MadeItems[i].Def == null) return false;
                if (FindInList(items, MadeItems[i].Def.Id) == null) return false;
            }
            return true;
        }

        /// <summary>
        /// Fully undoes a build. It removes the staffs from the database and scene, destroys the
        /// clones and recipes, clears MadeItems and Prefabs, and resets every readiness and station
        /// flag, so the next EnsureItems and Publish start from nothing. Unlike UnhookWorld, it
        /// keeps nothing for reuse.
        /// </summary>
        static void ForgetItems()
        {
            object db = Db();
            IList items = db == null ? null : Get(db, "m_items") as IList;
            IList recipes = db == null ? null : Get(db, "m_recipes") as IList;
            object zn = ZNetScene();
            IList prefabs = zn == null ? null : Get(zn, "m_prefabs") as IList;
            IDictionary named = zn == null ? null : Get(zn, "m_namedPrefabs") as IDictionary;
            foreach (Made made in MadeItems)
            {
                if (made.Def != null)
                {
                    RemoveNamed(items, made.Def.Id);
                    RemoveNamed(recipes, "Recipe_" + made.Def.Id);
                }
                if (prefabs != null && (object)made.Prefab != null)
                    for (int i = prefabs.Count - 1; i >= 0; i--)
                        if (prefabs[i] == (object)made.Prefab) prefabs.RemoveAt(i);
                if (named != null && (object)made.Prefab != null)
                {
                    object hash = RealHash(made.Prefab.name);
                    if (hash != null && named.Contains(hash) && named[hash] == (object)made.Prefab) named.Remove(hash);
                }
                // Unity defers Destroy to the end of the frame, so the removal from the lists
                // above is what takes effect at once.
                if ((object)made.Prefab != null) UnityEngine.Object.Destroy(made.Prefab);
                if (made.Recipe != null) UnityEngine.Object.Destroy(made.Recipe as UnityEngine.Object);
            }
            MadeItems.Clear();
            Prefabs.Clear();
            ItemsMade = false;
            FromShogun = false;
            ItemsReady = false;
            WorldReady = false;
            BoundDb = null;
            BoundScene = null;
            Announced = false;
            ClaimedStationRef = null;
            ClanKnown = null;
            DragonKnown = null;
            LearnedOnce = false;
        }

        /// <summary>
        /// Postfix on every ItemDrop.Awake. For a spawned copy named like "BBL_BoIron(Clone)", the
        /// name is cut at "(" and trimmed to "BBL_BoIron", and the instance's drop prefab is
        /// pointed at the stored clone. Names not in Prefabs are left alone. Errors are swallowed
        /// because this runs for every item in the game.
        /// </summary>
        public static void AfterItemDropAwake(Component __instance)
        {
            try
            {
                if ((object)__instance == null || (object)__instance.gameObject == null) return;
                string name = __instance.gameObject.name;
                int open = name.IndexOf('(');
                if (open >= 0) name = name.Substring(0, open);
                name = name.Trim();
                GameObject drop;
                if (!Prefabs.TryGetValue(name, out drop) || (object)drop == null) return;
                object data = Get(__instance, "m_itemData");
                Set(data, "m_dropPrefab", drop);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds one staff: reads its config, clones the source under PrefabRoot, rewrites the
        /// item data and damage, copies icons, sets stamina and hit status, restyles the mesh, and
        /// adds the clone and a new recipe to ItemDb. A disabled tier returns before anything is
        /// made.
        /// </summary>
        static void MakeOne(GameObject source, BoDef def, bool realBo)
        {
            if (!Cfg.Bind(def.Id, "Enabled", true, "Craft and spawn " + def.Name + ".").Value) return;
            // Example: a multiplier of 1.5 turns the Iron tier's 40 blunt and 4 per quality into
            // 60 and 6. Durability, block and knockback are not scaled. Values outside 0.05 to 10
            // are clamped.
            float m = Mathf.Clamp(DamageMultiplier.Value, 0.05f, 10f);
            float blunt = Cfg.Bind(def.Id, "Blunt", def.Blunt, "Quality 1 blunt.").Value * m;
            float bluntPer = Cfg.Bind(def.Id, "Blunt per quality", def.BluntPer, "Blunt added for each quality above 1.").Value * m;
            float pierce = Cfg.Bind(def.Id, "Pierce", def.Pierce, "Quality 1 pierce, added on top of blunt.").Value * m;
            float piercePer = Cfg.Bind(def.Id, "Pierce per quality", def.PiercePer, "Pierce added for each quality above 1.").Value * m;
            string extraField = ExtraField(def.Extra);
            float extra = 0f, extraPer = 0f;
            // Only types that ExtraField knows get config entries; "Spirit" does, an empty Extra
            // does not.
            if (extraField != null)
            {
                extra = Cfg.Bind(def.Id, def.Extra, def.ExtraAmt, "Quality 1 " + def.Extra.ToLower() + ", added on top of blunt.").Value * m;
                extraPer = Cfg.Bind(def.Id, def.Extra + " per quality", def.ExtraPer, def.Extra + " added for each quality above 1.").Value * m;
            }
            GameObject clone = CloneInactive(source, def.Id);
            Type itemType = AccessTools.TypeByName("ItemDrop");
            Component drop = clone.GetComponent(itemType);
            object data = Get(drop, "m_itemData");
            object shared = Get(data, "m_shared");
            Set(shared, "m_name", def.Name);
            Set(shared, "m_description", def.Description);
            Set(shared, "m_dlc", "");
            Set(shared, "m_maxQuality", 4);
            Set(shared, "m_weight", def.Weight);
            Set(shared, "m_maxDurability", def.Durability);
            Set(shared, "m_durabilityPerLevel", def.DurabilityPer);
            Set(shared, "m_blockPower", def.Block);
            Set(shared, "m_blockPowerPerLevel", 0f);
            Set(shared, "m_timedBlockBonus", 2f);
            Set(shared, "m_attackForce", def.Knockback);
            Set(data, "m_durability", def.Durability);
            Set(data, "m_quality", 1);
            // The item data's drop prefab points at the clone rather than the source.
            Set(data, "m_dropPrefab", clone);
            WriteDamages(shared, "m_damages", blunt, pierce, extraField, extra);
            WriteDamages(shared, "m_damagesPerLevel", bluntPer, piercePer, extraField, extraPer);
            // Icons come from the source item and share its array. When the source has none and
            // the field is empty, an empty array of the field's element type is stored, so the
            // field is never left null.
            FieldInfo icons = shared.GetType().GetField("m_icons", Flags);
            Component srcDrop = source.GetComponent(itemType);
            object srcShared = (object)srcDrop == null ? null : Get(Get(srcDrop, "m_itemData"), "m_shared");
            object srcIcons = Get(srcShared, "m_icons");
            if (icons != null && srcIcons != null) icons.SetValue(shared, srcIcons);
            else if (icons != null && icons.GetValue(shared) == null && icons.FieldType.IsArray)
                icons.SetValue(shared, Array.CreateInstance(icons.FieldType.GetElementType(), 0));
            SetStamina(Get(shared, "m_attack"), def.Stamina);
            // The secondary attack costs twice the primary, so the Iron tier's 12 becomes 24.
            SetStamina(Get(shared, "m_secondaryAttack"), def.Stamina * 2f);
            ApplyHitStatus(shared, def.Extra);
            if (!realBo) StripMagic(clone);
            ShowMesh(clone);
            StripMagic(clone);
            // Activates the clone itself, while PrefabRoot keeps it inactive in the hierarchy.
            ParkPrefab(clone);
            Dress(clone, def);
            // Keyed by id, which is also the clone's name, so AfterItemDropAwake can find the
            // clone from a spawned copy's name.
            Prefabs[def.Id] = clone;
            Type recipeType = AccessTools.TypeByName("Recipe");
            var recipe = ScriptableObject.CreateInstance(recipeType);
            recipe.name = "Recipe_" + def.Id;
            Set(recipe, "m_item", drop);
            Set(recipe, "m_amount", 1);
            Set(recipe, "m_enabled", true);
            Set(recipe, "m_minStationLevel", 1);
            Set(recipe, "m_resources", BuildReqs(def));
            object db = ItemDb();
            IList items = (IList)Get(db, "m_items");
            // Any entry with the same name is removed first, so a rebuild never leaves two items
            // or recipes with one name.
            RemoveNamed(items, def.Id);
            items.Add(clone);
            IList recipes = (IList)Get(db, "m_recipes");
            RemoveNamed(recipes, "Recipe_" + def.Id);
            recipes.Add(recipe);
            MadeItems.Add(new Made { Prefab = clone, Recipe = recipe, Def = def });
        }

        /// <summary>
        /// Asks the database to rebuild its lookup tables through UpdateRegisters or
        /// UpdateItemHashes, whichever parameterless method is found first. It then writes each
        /// clone into m_itemByHash under the game's stable hash of its id. InRegisters keeps the
        /// patched rebuild from re-entering AfterItemList, and it skips the call when a rebuild is
        /// already running.
        /// </summary>
        static void RefreshItemHashes()
        {
            object db = ItemDb();
            if (db == null) return;
            MethodInfo update = FindMethod(db.GetType(), "UpdateRegisters");
            if (update == null) update = FindMethod(db.GetType(), "UpdateItemHashes");
            if (update != null && update.GetParameters().Length == 0 && !InRegisters)
            {
                InRegisters = true;
                try { update.Invoke(db, null); }
                finally { InRegisters = false; }
            }
            IDictionary byHash = Get(db, "m_itemByHash") as IDictionary;
            if (byHash == null) return;
            foreach (KeyValuePair<string, GameObject> pair in Prefabs)
            {
                object hash = RealHash(pair.Key);
                if (hash == null || (object)pair.Value == null) continue;
                byHash[hash] = pair.Value;
            }
        }

        /// <summary>
        /// Searches the object and all its descendants, inactive ones included, and returns the
        /// Transform of the first one named exactly name.
        /// </summary>
        static Component FindChild(GameObject go, string name)
        {
            if ((object)go == null) return null;
            Transform[] marks = go.GetComponentsInChildren<Transform>(true);
            if (marks == null) return null;
            foreach (Transform mark in marks)
            {
                if ((object)mark == null || (object)mark.gameObject == null) continue;
                if (mark.gameObject.name == name) return mark;
            }
            return null;
        }

        /// <summary>
        /// Turns the definition's materials into Piece.Requirement objects, each marked as
        /// recoverable. A material not found yet is left out, so the array may be shorter than the
        /// definition; RecipeMissing notices this and FillRecipes rebuilds the array later.
        /// </summary>
        static Array BuildReqs(BoDef def)
        {
            Type pieceType = AccessTools.TypeByName("Piece");
            Type reqType = pieceType.GetNestedType("Requirement");
            List<object> reqs = new List<object>();
            foreach (Req req in def.Reqs)
            {
                string itemName = ResolveItem(req.Item);
                GameObject prefab = FindPrefab(itemName);
                if ((object)prefab == null)
                {
                    // Once base materials exist, each missing material is logged every time;
                    // before that, nothing is logged.
                    if (VanillaReady()) Log.LogWarning(def.Name + " is missing material " + req.Item + ". That part of the recipe was skipped.");
                    else if (!WarnedWait)
                    {
                        WarnedWait = true;
                    }
                    continue;
                }
                Component item = prefab.GetComponent(AccessTools.TypeByName("ItemDrop"));
                object r = Activator.CreateInstance(reqType);
                Set(r, "m_resItem", item);
                Set(r, "m_amount", req.Amount);
                Set(r, "m_amountPerLevel", req.PerLevel);
                Set(r, "m_recover", true);
                reqs.Add(r);
            }
            Array list = Array.CreateInstance(reqType, reqs.Count);
            for (int i = 0; i < reqs.Count; i++) list.SetValue(reqs[i], i);
            return list;
        }

        /// <summary>
        /// Wood or FineWood being findable is taken as the sign that base items have loaded.
        /// </summary>
        static bool VanillaReady()
        {
            return (object)FindPrefab("Wood") != null || (object)FindPrefab("FineWood") != null;
        }

        /// <summary>
        /// Returns name unchanged unless it is "FlametalNew", which is swapped for "Flametal" when
        /// only the latter exists.
        /// </summary>
        static string ResolveItem(string name)
        {
            if ((object)FindPrefab(name) != null) return name;
            if (name == "FlametalNew" && (object)FindPrefab("Flametal") != null) return "Flametal";
            return name;
        }

        /// <summary>
        /// Points each recipe at the chosen station prefab's CraftingStation and sets its minimum
        /// level. It then re-points clan and dragon recipes at the station instances learned from
        /// other recipes, when known. Those later assignments replace the prefab stations for their
        /// groups.
        /// </summary>
        static void BindStations()
        {
            if (MadeItems.Count == 0) return;
            if (!StationsReady())
            {
                if (!WarnedStations)
                {
                    WarnedStations = true;
                }
                return;
            }
            foreach (Made made in MadeItems)
            {
                bool preferred;
                GameObject station = PickStation(made.Def, out preferred);
                // The tier's MinLevel is used only on its preferred station. On a fallback bench
                // the default is level 1, since that bench may not reach higher levels. The entry
                // stores MinLevel, so a run without the preferred station never saves 1 for later runs.
                int level = made.Def.MinLevel;
                level = Cfg.Bind(made.Def.Id, "Station level", level, preferred ? "Minimum station level. Defaults to the Shogun table's level for this tier." : "Shogun table was missing, so this crafts at station level 1 on the fallback bench.").Value;
                // Example: the Iron tier's MinLevel is 3. On its fallback forge, an unchanged
                // config value of 3 becomes 1, while a value of 5 set by hand stays 5.
                if (!preferred && level == made.Def.MinLevel) level = 1;
                if ((object)station == null)
                {
                    Log.LogWarning(made.Def.Name + " has no crafting station. It will craft from the inventory.");
                    Set(made.Recipe, "m_minStationLevel", 1);
                    continue;
                }
                Component comp = StationOn(station, AccessTools.TypeByName("CraftingStation"));
                Set(made.Recipe, "m_craftingStation", comp);
                Set(made.Recipe, "m_repairStation", comp);
                // Math.Max raises a zero or negative configured level to 1.
                Set(made.Recipe, "m_minStationLevel", Math.Max(1, level));
            }
            LearnFromShogun();
            if ((object)ClanKnown != null) PointGroup(ClanKnown, false);
            if ((object)DragonKnown != null) PointGroup(DragonKnown, true);
        }

        static bool StationsReady()
        {
            return FindPrefab("forge") != null || FindPrefab("piece_workbench") != null || FindPrefab("Forgeshogun_stone") != null || FindPrefab("Forgeshogun_black") != null;
        }

        /// <summary>
        /// Sets the station and repair station on every recipe of the dragon group when dragon is
        /// true, or of every other group when it is false.
        /// </summary>
        static void PointGroup(object station, bool dragon)
        {
            foreach (Made made in MadeItems)
            {
                if ((made.Def.Group == "dragon") != dragon) continue;
                Set(made.Recipe, "m_craftingStation", station);
                Set(made.Recipe, "m_repairStation", station);
            }
        }

        /// <summary>
        /// Returns the first candidate prefab that exists and has a CraftingStation on it or on a
        /// child. With the default list, preferred is true only for the list's first name; with a
        /// configured list, only when index 0 matched. Example: a clan staff with no
        /// Forgeshogun_stone loaded gets "forge" with preferred false. When nothing is found, it
        /// returns null.
        /// </summary>
        static GameObject PickStation(BoDef def, out bool preferred)
        {
            string configured = Cfg.Bind(def.Id, "Station prefabs", "", "Optional comma-separated prefab names. First one that exists wins. Empty uses the default list.").Value;
            // Configured names are split on commas and trimmed below; empty pieces are skipped.
            string[] candidates = string.IsNullOrEmpty(configured) ? DefaultStations(def.Group) : configured.Split(',');
            for (int i = 0; i < candidates.Length; i++)
            {
                string name = candidates[i].Trim();
                if (name.Length == 0) continue;
                GameObject go = FindPrefab(name);
                if ((object)go == null) continue;
                if (StationOn(go, AccessTools.TypeByName("CraftingStation")) != null)
                {
                    preferred = string.IsNullOrEmpty(configured) ? name == DefaultStations(def.Group)[0] : i == 0;
                    return go;
                }
            }
            preferred = false;
            return null;
        }

        /// <summary>
        /// Any group other than "dragon" and "clan", such as "wood", gets the last list.
        /// </summary>
        static string[] DefaultStations(string group)
        {
            if (group == "dragon") return new[] { "Forgeshogun_black", "blackforge", "forge" };
            if (group == "clan") return new[] { "Forgeshogun_stone", "forge" };
            return new[] { "Forgeshogun_stone", "piece_workbench" };
        }

        /// <summary>
        /// Looks on the prefab root first, then on children including inactive ones, and uses the
        /// overload without that flag only when the first overload is missing.
        /// </summary>
        static Component StationOn(GameObject prefab, Type craftingType)
        {
            if ((object)prefab == null || craftingType == null) return null;
            Component direct = prefab.GetComponent(craftingType);
            if ((object)direct != null) return direct;
            MethodInfo deep = typeof(GameObject).GetMethod("GetComponentInChildren", new Type[] { typeof(Type), typeof(bool) });
            if (deep != null) return deep.Invoke(prefab, new object[] { craftingType, true }) as Component;
            MethodInfo plain = typeof(GameObject).GetMethod("GetComponentInChildren", new Type[] { typeof(Type) });
            if (plain == null) return null;
            return plain.Invoke(prefab, new object[] { craftingType }) as Component;
        }

        /// <summary>
        /// Instantiates source under PrefabRoot, creating the root the first time, and names the
        /// clone with the id.
        /// </summary>
        static GameObject CloneInactive(GameObject source, string name)
        {
            if ((object)PrefabRoot == null)
            {
                PrefabRoot = new GameObject("LongBoPrefabs");
                PrefabRoot.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(PrefabRoot);
            }
            GameObject clone = UnityEngine.Object.Instantiate(source, PrefabRoot.transform);
            clone.name = name;
            return clone;
        }

        /// <summary>
        /// Adds each clone to the scene prefab list and to the name-hash table so the network scene
        /// can spawn it. Without the game's hash method a clone is skipped rather than stored under
        /// a wrong key. An entry under the same hash is replaced only when it is null, is this same
        /// clone, or has the same name, such as a clone from an earlier build.
        /// </summary>
        static void RegisterWorldPrefabs()
        {
            object zn = ZNetScene();
            if (zn == null) return;
            IList prefabs = Get(zn, "m_prefabs") as IList;
            IDictionary named = Get(zn, "m_namedPrefabs") as IDictionary;
            foreach (Made made in MadeItems)
            {
                if ((object)made.Prefab == null) continue;
                if (prefabs != null && !ContainsGo(prefabs, made.Prefab)) prefabs.Add(made.Prefab);
                if (named == null) continue;
                object hash = RealHash(made.Prefab.name);
                if (hash == null)
                {
                    Log.LogError(made.Prefab.name + " was not added to the spawn list. Valheim's hash method was not found, and a guessed hash could replace a vanilla prefab.");
                    continue;
                }
                if (named.Contains(hash))
                {
                    GameObject existing = named[hash] as GameObject;
                    if ((object)existing != null && (object)existing != (object)made.Prefab
                        && existing.name != made.Prefab.name)
                    {
                        Log.LogError("Refusing to replace " + existing.name + " with " + made.Prefab.name + ".");
                        continue;
                    }
                }
                named[hash] = made.Prefab;
            }
        }

        /// <summary>
        /// Returns null when no hash method exists or the text is empty; otherwise it returns the
        /// game's stable hash, boxed.
        /// </summary>
        static object RealHash(string text)
        {
            MethodInfo hash = HashMethod();
            if (hash == null || string.IsNullOrEmpty(text)) return null;
            return hash.Invoke(null, new object[] { text });
        }

        static MethodInfo HashMethodInfo;
        static bool HashLooked;

        /// <summary>
        /// The lookup runs once. HashLooked is set first so a failed search is not repeated, and
        /// later calls return the cached method or null.
        /// </summary>
        static MethodInfo HashMethod()
        {
            if (HashLooked) return HashMethodInfo;
            HashLooked = true;
            string[] candidates = { "StringExtensionMethods", "StringExtension" };
            for (int i = 0; i < candidates.Length; i++)
            {
                Type type = QuietType(candidates[i], null);
                if (type == null) continue;
                HashMethodInfo = AccessTools.Method(type, "GetStableHashCode", new Type[] { typeof(string) });
                if (HashMethodInfo != null) return HashMethodInfo;
            }
            Log.LogError("GetStableHashCode was not found. Staff spawn registration was skipped so a bad hash cannot overwrite Wood or any other vanilla prefab.");
            return null;
        }

        /// <summary>
        /// Scans all loaded assemblies for a type with this simple name, and with this namespace
        /// when ns is not null, returning the first match in assembly order. An assembly that fails
        /// to load some types still contributes the ones that did load; any other failure skips
        /// that assembly.
        /// </summary>
        static Type QuietType(string name, string ns)
        {
            Assembly[] all = AppDomain.CurrentDomain.GetAssemblies();
            for (int a = 0; a < all.Length; a++)
            {
                Type[] types;
                try { types = all[a].GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                catch { continue; }
                if (types == null) { continue; }
                for (int i = 0; i < types.Length; i++)
                {
                    Type type = types[i];
                    if (type == null || type.Name != name) { continue; }
                    if (ns != null && type.Namespace != ns) { continue; }
                    return type;
                }
            }
            return null;
        }

        /// <summary>
        /// Maps a definition's Extra to the damage field it fills; an unknown or empty value gives
        /// null, so no extra damage is written.
        /// </summary>
        static string ExtraField(string extra)
        {
            if (extra == "Poison") return "m_poison";
            if (extra == "Pierce") return "m_pierce";
            if (extra == "Spirit") return "m_spirit";
            if (extra == "Lightning") return "m_lightning";
            if (extra == "Fire") return "m_fire";
            if (extra == "Frost") return "m_frost";
            return null;
        }

        /// <summary>
        /// Gives the status effect name for a tier's hit effect. Fire maps to "Burning"; Spirit and
        /// Pierce have no status, so those tiers only add damage.
        /// </summary>
        static string StatusName(string extra)
        {
            if (extra == "Poison") return "Poison";
            if (extra == "Fire") return "Burning";
            if (extra == "Frost") return "Frost";
            if (extra == "Lightning") return "Lightning";
            return null;
        }

        /// <summary>
        /// Re-applies hit statuses to every made clone. Publish and ShowOnMenu call it on each pass
        /// because the status list may fill in after the staffs were built.
        /// </summary>
        static void ApplyAllHitStatus()
        {
            if (MadeItems.Count == 0) return;
            Type itemType = AccessTools.TypeByName("ItemDrop");
            for (int i = 0; i < MadeItems.Count; i++)
            {
                Made made = MadeItems[i];
                if (made.Def == null || (object)made.Prefab == null || itemType == null) continue;
                Component drop = made.Prefab.GetComponent(itemType);
                object shared = Get(Get(drop, "m_itemData"), "m_shared");
                ApplyHitStatus(shared, made.Def.Extra);
            }
        }

        /// <summary>
        /// Sets the item's attack status effect when the Extra has a status and the database lists
        /// it. Otherwise it leaves the field as it is and warns once.
        /// </summary>
        static void ApplyHitStatus(object shared, string extra)
        {
            string status = StatusName(extra);
            if (shared == null || status == null) return;
            object effect = FindStatus(status);
            if (effect == null)
            {
                if (!WarnedStatus)
                {
                    WarnedStatus = true;
                    Log.LogWarning("Could not find the " + status + " status effect yet. The hit will still carry the damage.");
                }
                return;
            }
            Set(shared, "m_attackStatusEffect", effect);
        }

        /// <summary>
        /// Returns the first database status effect whose object name equals name, checking both
        /// spellings of the field.
        /// </summary>
        static object FindStatus(string name)
        {
            object db = Db();
            if (db == null) return null;
            string[] fields = { "m_StatusEffects", "m_statusEffects" };
            for (int n = 0; n < fields.Length; n++)
            {
                IList effects = Get(db, fields[n]) as IList;
                if (effects == null) continue;
                foreach (object obj in effects)
                {
                    UnityEngine.Object asObj = obj as UnityEngine.Object;
                    if ((object)asObj != null && asObj.name == name) return obj;
                }
            }
            return null;
        }

        /// <summary>
        /// Writes a full damage record: blunt, pierce and the one extra field get their values, and
        /// every other float field is set to 0, so nothing from the source weapon remains. Example
        /// with multiplier 1 for Iron: blunt 40, pierce 15, poison 10, all others 0. A missing
        /// record is created from the field type.
        /// </summary>
        static void WriteDamages(object shared, string field, float blunt, float pierce, string extraField, float extra)
        {
            object damages = Get(shared, field);
            if (damages == null)
            {
                FieldInfo info = shared.GetType().GetField(field, Flags);
                if (info == null) return;
                damages = Activator.CreateInstance(info.FieldType);
            }
            foreach (FieldInfo f in damages.GetType().GetFields(Flags))
            {
                if (f.FieldType != typeof(float)) continue;
                float value = 0f;
                if (f.Name == "m_blunt") value = blunt;
                else if (f.Name == "m_pierce") value = pierce;
                else if (extraField != null && f.Name == extraField) value = extra;
                f.SetValue(damages, value);
            }
            // Writing the record back matters when it is a value type, because Get returned a
            // boxed copy and that copy is what was edited.
            Set(shared, field, damages);
        }

        /// <summary>
        /// Silently skips a null attack, or one without the stamina field.
        /// </summary>
        static void SetStamina(object attack, float stamina)
        {
            if (attack == null) return;
            FieldInfo f = attack.GetType().GetField("m_attackStamina", Flags);
            if (f != null) f.SetValue(attack, stamina);
        }

        /// <summary>
        /// Sets _Color on every material of each mesh or skinned mesh renderer under go, inactive
        /// ones included. Reading materials gives per-renderer copies, so the array is assigned
        /// back.
        /// </summary>
        static void Tint(GameObject go, Color color)
        {
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            if (renderers == null) return;
            foreach (Renderer r in renderers)
            {
                if ((object)r == null) continue;
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                Material[] mats = r.materials;
                if (mats == null) continue;
                foreach (Material m in mats)
                {
                    if ((object)m == null) continue;
                    if (!m.HasProperty("_Color")) continue;
                    m.SetColor("_Color", color);
                }
                r.materials = mats;
            }
        }

        /// <summary>
        /// Activates the clone and resets it to the local origin with identity rotation under
        /// PrefabRoot. A default quaternion has all four components at zero, so w is set to 1 to
        /// make it the identity.
        /// </summary>
        static void ParkPrefab(GameObject go)
        {
            go.SetActive(true);
            Transform t = go.transform;
            var posProp = t.GetType().GetProperty("localPosition");
            var rotProp = t.GetType().GetProperty("localRotation");
            if (posProp != null && posProp.CanWrite) posProp.SetValue(t, Activator.CreateInstance(posProp.PropertyType), null);
            if (rotProp != null && rotProp.CanWrite)
            {
                object quat = Activator.CreateInstance(rotProp.PropertyType);
                FieldInfo w = rotProp.PropertyType.GetField("w");
                if (w != null) w.SetValue(quat, 1f);
                rotProp.SetValue(t, quat, null);
            }
        }

        /// <summary>
        /// Restyles the clone's child named "Staff". It tints the wood and cord, then adds caps,
        /// bands and cord glow according to the tier id. The plain wood tier has no branch, so it
        /// gets only the tint. Pieces are placed along the staff's local z, with the caps at
        /// ±0.2606.
        /// </summary>
        static void Dress(GameObject clone, BoDef def)
        {
            Transform staff = FindChild(clone, "Staff") as Transform;
            if ((object)staff == null)
            {
                Log.LogWarning(def.Name + " has no Staff mesh to dress.");
                return;
            }
            Color wood, metal, wrap, glow; float metalness, gloss, capLen;
            Look(def.Id, out wood, out metal, out wrap, out glow, out metalness, out gloss, out capLen);
            TintStaff(staff, wood, wrap);
            // EndCap reads WearFor, so it has to be set before any cap is made.
            WearFor = def.Id;
            // Black glow sums to 0, below Band's threshold, so pieces given this glow have no
            // emission.
            Color none = new Color(0f, 0f, 0f, 1f);
            if (def.Id == "BBL_BoBronze")
            {
                EndCap(staff, 0.2606f, capLen, metal, metalness, gloss, none);
                EndCap(staff, -0.2606f, capLen, metal, metalness, gloss, none);
                Band(staff, "ring_tip", 0.2f, 0.012f, 0.0064f, metal, metalness, gloss, none);
                Band(staff, "ring_butt", -0.2f, 0.012f, 0.0064f, metal, metalness, gloss, none);
                return;
            }
            if (def.Id == "BBL_BoIron")
            {
                EndCap(staff, 0.2606f, capLen, metal, metalness, gloss, none);
                EndCap(staff, -0.2606f, capLen, metal, metalness, gloss, none);
                return;
            }
            if (def.Id == "BBL_BoSilver")
            {
                // Example: the Silver glow (0.08, 0.12, 0.28) scales to (0.028, 0.042, 0.098),
                // which sums to 0.168, above the threshold, so the caps glow faintly.
                Color spacer = new Color(glow.r * 0.35f, glow.g * 0.35f, glow.b * 0.35f, 1f);
                EndCap(staff, 0.2606f, capLen, metal, metalness, gloss, spacer);
                EndCap(staff, -0.2606f, capLen, metal, metalness, gloss, spacer);
                Color light = new Color(0.42f, 0.55f, 0.98f, 1f);
                Color heavy = new Color(0.16f, 0.24f, 0.50f, 1f);
                Band(staff, "inlay_tip", 0.175f, 0.010f, 0.0060f, light, 0.95f, 0.8f, heavy);
                Band(staff, "inlay_butt", -0.175f, 0.010f, 0.0060f, light, 0.95f, 0.8f, heavy);
                return;
            }
            if (def.Id == "BBL_BoBlackmetal")
            {
                Color dark = new Color(0.26f, 0.20f, 0.32f, 1f);
                EndCap(staff, 0.2606f, capLen, dark, 0.7f, 0.35f, none);
                EndCap(staff, -0.2606f, capLen, dark, 0.7f, 0.35f, none);
                Color hot = new Color(0.64f, 0.42f, 0.80f, 1f);
                Band(staff, "collar_a", 0.040f, 0.012f, 0.0082f, hot, 0.85f, 0.6f, glow);
                Band(staff, "collar_b", -0.040f, 0.012f, 0.0082f, hot, 0.85f, 0.6f, glow);
                GlowCord(staff, glow);
                return;
            }
            if (def.Id == "BBL_BoStorm")
            {
                EndCap(staff, 0.2606f, 0.040f, metal, metalness, gloss, none);
                EndCap(staff, -0.2606f, 0.040f, metal, metalness, gloss, none);
                Band(staff, "band_a", -0.170f, 0.024f, 0.0082f, metal, 0.35f, 0.4f, glow);
                Band(staff, "band_b", 0.080f, 0.016f, 0.0082f, metal, 0.35f, 0.4f, glow);
                GlowCord(staff, glow);
                return;
            }
            if (def.Id == "BBL_BoInfernal")
            {
                EndCap(staff, 0.2606f, capLen, metal, metalness, gloss, glow);
                EndCap(staff, -0.2606f, capLen, metal, metalness, gloss, glow);
                return;
            }
            if (def.Id == "BBL_BoRime")
            {
                EndCap(staff, 0.2606f, 0.040f, metal, metalness, gloss, glow);
                EndCap(staff, -0.2606f, 0.040f, metal, metalness, gloss, glow);
                Color frost = new Color(0.90f, 0.97f, 1.00f, 1f);
                Band(staff, "frost_tip", 0.190f, 0.010f, 0.0062f, frost, 0.4f, 0.6f, glow);
                Band(staff, "frost_butt", -0.190f, 0.010f, 0.0062f, frost, 0.4f, 0.6f, glow);
                Band(staff, "frost_ring", 0.044f, 0.014f, 0.0072f, frost, 0.35f, 0.55f, glow);
                GlowCord(staff, glow);
                return;
            }
        }

        /// <summary>
        /// Fills the colours and surface values for a tier: defaults first, then that id's
        /// overrides. Bronze has no override and uses the defaults, whose metal colour matches its
        /// Tint.
        /// </summary>
        static void Look(string id, out Color wood, out Color metal, out Color wrap, out Color glow, out float metalness, out float gloss, out float capLen)
        {
            wood = new Color(1f, 1f, 1f, 1f);
            metal = new Color(0.72f, 0.48f, 0.22f, 1f);
            wrap = new Color(0.40f, 0.24f, 0.14f, 1f);
            glow = new Color(0f, 0f, 0f, 1f);
            metalness = 0.85f;
            gloss = 0.55f;
            capLen = 0.0525f;
            if (id == "BBL_BoWood") { wrap = new Color(0.45f, 0.28f, 0.16f, 1f); return; }
            if (id == "BBL_BoIron") { wood = new Color(0.55f, 0.46f, 0.36f, 1f); metal = new Color(0.78f, 0.80f, 0.82f, 1f); wrap = new Color(0.46f, 0.58f, 0.32f, 1f); metalness = 0.92f; gloss = 0.62f; return; }
            if (id == "BBL_BoSilver") { wood = new Color(0.58f, 0.42f, 0.26f, 1f); metal = new Color(0.62f, 0.72f, 0.95f, 1f); wrap = new Color(0.38f, 0.48f, 0.78f, 1f); glow = new Color(0.08f, 0.12f, 0.28f, 1f); metalness = 0.92f; gloss = 0.70f; return; }
            if (id == "BBL_BoBlackmetal") { wood = new Color(0.20f, 0.18f, 0.22f, 1f); metal = new Color(0.58f, 0.46f, 0.72f, 1f); wrap = new Color(0.52f, 0.34f, 0.62f, 1f); glow = new Color(0.16f, 0.06f, 0.24f, 1f); metalness = 0.88f; gloss = 0.62f; return; }
            if (id == "BBL_BoStorm") { wood = new Color(0.78f, 0.84f, 0.62f, 1f); metal = new Color(0.22f, 0.48f, 0.42f, 1f); wrap = new Color(0.28f, 0.62f, 0.54f, 1f); glow = new Color(0.05f, 0.22f, 0.16f, 1f); metalness = 0.40f; gloss = 0.40f; return; }
            if (id == "BBL_BoInfernal") { wood = new Color(0.16f, 0.14f, 0.13f, 1f); metal = new Color(0.75f, 0.32f, 0.14f, 1f); wrap = new Color(0.62f, 0.20f, 0.08f, 1f); glow = new Color(0.45f, 0.10f, 0.02f, 1f); metalness = 0.80f; gloss = 0.45f; return; }
            if (id == "BBL_BoRime") { wood = new Color(0.74f, 0.78f, 0.84f, 1f); metal = new Color(0.90f, 0.96f, 1.00f, 1f); wrap = new Color(0.55f, 0.78f, 0.95f, 1f); glow = new Color(0.28f, 0.48f, 0.70f, 1f); metalness = 0.72f; gloss = 0.58f; return; }
        }

        /// <summary>
        /// A cap is a band placed on the side given by the sign of z. It then gets a wear texture
        /// with salt 1 for the tip and 2 for the butt, so the two ends look different.
        /// </summary>
        static void EndCap(Transform staff, float z, float length, Color color, float metalness, float gloss, Color glow)
        {
            GameObject cap = Band(staff, z >= 0f ? "cap_tip" : "cap_butt", z, length, 0.0069f, color, metalness, gloss, glow);
            if ((object)cap != null) ApplyWear(cap, WearFor, z >= 0f ? 1 : 2);
        }

        /// <summary>
        /// Turns on emission with glow for the staff's cord materials. A material counts as cord
        /// when its lowercase name contains "handle" or "wrap", or when it is not the first
        /// material and its name lacks "wood". Example: with materials named "wood" and "grip",
        /// only the second glows.
        /// </summary>
        static void GlowCord(Transform staff, Color glow)
        {
            MeshRenderer mesh = staff.GetComponent<MeshRenderer>();
            if ((object)mesh == null || mesh.materials == null) return;
            Material[] mats = mesh.materials;
            for (int i = 0; i < mats.Length; i++)
            {
                if ((object)mats[i] == null) continue;
                string mn = mats[i].name == null ? "" : mats[i].name.ToLowerInvariant();
                bool cord = mn.Contains("handle") || mn.Contains("wrap") || (i > 0 && !mn.Contains("wood"));
                if (!cord) continue;
                mats[i].EnableKeyword("_EMISSION");
                if (mats[i].HasProperty("_EmissionColor")) mats[i].SetColor("_EmissionColor", glow);
            }
            mesh.materials = mats;
        }

        /// <summary>
        /// Colours each material by the same cord rule as GlowCord: cord materials take wrap and
        /// the rest take wood. Both the _Color property and the main color are set.
        /// </summary>
        static void TintStaff(Transform staff, Color wood, Color wrap)
        {
            MeshRenderer mesh = staff.GetComponent<MeshRenderer>();
            if ((object)mesh == null || mesh.materials == null) return;
            Material[] mats = mesh.materials;
            for (int i = 0; i < mats.Length; i++)
            {
                if ((object)mats[i] == null || !mats[i].HasProperty("_Color")) continue;
                string mn = mats[i].name == null ? "" : mats[i].name.ToLowerInvariant();
                bool cord = mn.Contains("handle") || mn.Contains("wrap") || (i > 0 && !mn.Contains("wood"));
                Color c = cord ? wrap : wood;
                mats[i].SetColor("_Color", c);
                mats[i].color = c;
            }
            mesh.materials = mats;
        }

        /// <summary>
        /// Adds a decorative cylinder as a child of parent. A Unity cylinder primitive is 2 units
        /// tall and 1 unit across, hence the scale: radius 0.0069 gives 0.0138 across, and length
        /// 0.0525 gives 0.02625 on y. The 90° turn about x lays its height along the staff's z. Its
        /// material is a copy of the staff's first material with the given colour, metalness, gloss
        /// and glow.
        /// </summary>
        static GameObject Band(Transform parent, string name, float z, float length, float radius, Color color, float metalness, float gloss, Color glow)
        {
            GameObject built = NewCylinder(name);
            if ((object)built == null) return null;
            built.transform.SetParent(parent, false);
            SetVec(built.transform, "localPosition", 0f, 0f, z);
            SetVec(built.transform, "localScale", radius / 0.5f, length / 2f, radius / 0.5f);
            SetRotX(built.transform, 90f);
            MeshRenderer mesh = built.GetComponent<MeshRenderer>();
            if ((object)mesh == null) return built;
            MeshRenderer wood = parent.GetComponent<MeshRenderer>();
            Material donor = (object)wood != null && wood.materials != null && wood.materials.Length > 0 ? wood.materials[0] : null;
            Material mat = CopyMaterial(donor);
            if ((object)mat == null) return built;
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
            mat.color = color;
            SetFloat(mat, "_Metallic", metalness);
            SetFloat(mat, "_Glossiness", gloss);
            // Emission is enabled only when the glow channels sum above 0.01, so a black glow
            // leaves the piece unlit.
            if (glow.r + glow.g + glow.b > 0.01f)
            {
                mat.EnableKeyword("_EMISSION");
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", glow);
            }
            // Assigning sharedMaterial uses this new material directly instead of making another
            // per-renderer copy.
            var prop = mesh.GetType().GetProperty("sharedMaterial");
            if (prop != null && prop.CanWrite) prop.SetValue(mesh, mat, null);
            return built;
        }

        /// <summary>
        /// Puts the generated wear texture into the piece's shared material as _MainTex, through
        /// the first SetTexture overload that takes a string name. If any part is missing, it
        /// returns silently.
        /// </summary>
        static void ApplyWear(GameObject piece, string id, int salt)
        {
            if ((object)piece == null || string.IsNullOrEmpty(id)) return;
            object tex = WearTexture(id, salt);
            if (tex == null) return;
            MeshRenderer mesh = piece.GetComponent<MeshRenderer>();
            if ((object)mesh == null) return;
            var prop = mesh.GetType().GetProperty("sharedMaterial");
            object mat = prop == null ? null : prop.GetValue(mesh, null);
            if (mat == null) return;
            MethodInfo set = null;
            MethodInfo[] all = mat.GetType().GetMethods();
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].Name != "SetTexture") continue;
                ParameterInfo[] ps = all[i].GetParameters();
                if (ps.Length != 2 || ps[0].ParameterType != typeof(string)) continue;
                set = all[i];
                break;
            }
            if (set == null) return;
            set.Invoke(mat, new object[] { "_MainTex", tex });
        }

        /// <summary>
        /// Textures keyed by "id:salt", so each tier end is generated once per session.
        /// </summary>
        static Dictionary<string, object> WearCache = new Dictionary<string, object>();
        /// <summary>
        /// Tier id that EndCap passes to ApplyWear; Dress sets it for each staff.
        /// </summary>
        static string WearFor = "";

        /// <summary>
        /// Builds a 128 by 128 multiplier texture that starts at 1 everywhere. It darkens three
        /// rows at the top and bottom, then adds scratches and round patches from a generator
        /// seeded by id and salt, so the same pair always draws the same pattern. Keep values above
        /// 1 brighten, as the Blackmetal and Rime scratches do. The result is cached, and null is
        /// returned when a needed Unity type or member is missing.
        /// </summary>
        static object WearTexture(string id, int salt)
        {
            string key = id + ":" + salt;
            object cached;
            if (WearCache.TryGetValue(key, out cached)) return cached;
            Type texType = QuietType("Texture2D", "UnityEngine");
            Type formatType = QuietType("TextureFormat", "UnityEngine");
            Type colorType = QuietType("Color", "UnityEngine");
            if (texType == null || formatType == null || colorType == null) return null;
            ConstructorInfo texCtor = texType.GetConstructor(new Type[] { typeof(int), typeof(int), formatType, typeof(bool) });
            if (texCtor == null) return null;
            // RGBAHalf keeps the values above 1 that brightening scratches leave; RGBA32 cut them to white.
            object tex = texCtor.Invoke(new object[] { 128, 128, Enum.Parse(formatType, "RGBAHalf"), false });
            if (tex == null) return null;
            var nameProp = texType.GetProperty("name");
            if (nameProp != null) nameProp.SetValue(tex, "wear_" + key, null);
            float[] rgb = new float[128 * 128 * 3];
            for (int i = 0; i < rgb.Length; i++) rgb[i] = 1f;
            int seed = StableHash(id) + salt * 97;
            // Math.Abs throws on int.MinValue, so that one seed is replaced by 1.
            var rng = new System.Random(seed == int.MinValue ? 1 : Math.Abs(seed));
            // Multiplies one pixel's three channels by keep and clamps them to 0.4..1.5. Rows
            // outside 0..127 are dropped, while columns wrap, for example x = -3 becomes 125,
            // which matches the texture's repeat mode. Repeated strokes on one pixel compound.
            System.Action<int, int, float> ink = delegate(int x, int y, float keep)
            {
                if ((uint)y >= 128u) return;
                x %= 128;
                if (x < 0) x += 128;
                int s = (y * 128 + x) * 3;
                rgb[s] = ClampWear(rgb[s] * keep);
                rgb[s + 1] = ClampWear(rgb[s + 1] * keep);
                rgb[s + 2] = ClampWear(rgb[s + 2] * keep);
            };
            for (int p = 0; p < 3; p++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // Gives 0.68, 0.64, 0.60 or 0.56 from the low two bits of x*13+p+salt.
                    // Example: x = 0, p = 0, salt = 1 gives bits 1 and a keep of 0.64.
                    float cap = 0.68f - 0.12f * ((x * 13 + p + salt) & 3) / 3f;
                    ink(x, p, cap);
                    ink(x, 127 - p, cap);
                }
            }
            if (id == "BBL_BoIron") { Scratches(rng, 128, ink, 5, 16, 34, 0.48f, 1); Patches(rng, 128, ink, 2, 0.55f, 4); }
            else if (id == "BBL_BoSilver") Scratches(rng, 128, ink, 10, 12, 30, 0.58f, 0);
            else if (id == "BBL_BoBlackmetal") Scratches(rng, 128, ink, 6, 10, 24, 1.50f, 0);
            else if (id == "BBL_BoStorm") Scratches(rng, 128, ink, 7, 6, 16, 0.50f, 0);
            else if (id == "BBL_BoInfernal") { Patches(rng, 128, ink, 4, 0.45f, 6); Scratches(rng, 128, ink, 3, 10, 18, 0.52f, 1); }
            else if (id == "BBL_BoRime") { Scratches(rng, 128, ink, 4, 8, 18, 1.45f, 0); Patches(rng, 128, ink, 2, 0.55f, 3); }
            else { Scratches(rng, 128, ink, 6, 14, 28, 0.50f, 1); Patches(rng, 128, ink, 2, 0.58f, 4); }
            ConstructorInfo colCtor = colorType.GetConstructor(new Type[] { typeof(float), typeof(float), typeof(float), typeof(float) });
            if (colCtor == null) return null;
            // Pixel i reads channels i*3 to i*3+2 of rgb, with alpha set to 1.
            Array pixels = Array.CreateInstance(colorType, 128 * 128);
            for (int i = 0; i < 128 * 128; i++)
            {
                pixels.SetValue(colCtor.Invoke(new object[] { rgb[i * 3], rgb[i * 3 + 1], rgb[i * 3 + 2], 1f }), i);
            }
            MethodInfo set = null;
            MethodInfo[] all = texType.GetMethods();
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].Name != "SetPixels") continue;
                ParameterInfo[] ps = all[i].GetParameters();
                if (ps.Length == 1 && ps[0].ParameterType.IsArray) { set = all[i]; break; }
            }
            if (set == null) return null;
            set.Invoke(tex, new object[] { pixels });
            MethodInfo apply = null;
            MethodInfo[] members = texType.GetMethods();
            for (int i = 0; i < members.Length; i++)
            {
                if (members[i].Name != "Apply") continue;
                if (members[i].GetParameters().Length != 0) continue;
                apply = members[i];
                break;
            }
            if (apply != null) apply.Invoke(tex, null);
            SetEnum(tex, "filterMode", "FilterMode", "Bilinear");
            SetEnum(tex, "wrapMode", "TextureWrapMode", "Repeat");
            WearCache[key] = tex;
            return tex;
        }

        /// <summary>
        /// Draws count straight strokes. Each starts at a random column and at a row from 8 to n-9,
        /// and runs a length from minLen to maxLen-1 in one of eight directions. It is widened by
        /// width pixels on either side in x. A zero direction is turned into (1, 0).
        /// </summary>
        static void Scratches(System.Random rng, int n, System.Action<int, int, float> ink, int count, int minLen, int maxLen, float keep, int width)
        {
            for (int i = 0; i < count; i++)
            {
                int x0 = rng.Next(n);
                int y0 = rng.Next(8, n - 8);
                int len = rng.Next(minLen, maxLen);
                int dx = rng.Next(3) - 1;
                int dy = rng.Next(3) - 1;
                if (dx == 0 && dy == 0) dx = 1;
                for (int t = 0; t < len; t++)
                    for (int w = -width; w <= width; w++)
                        ink(x0 + dx * t + w, y0 + dy * t, keep);
            }
        }

        /// <summary>
        /// Inks count filled discs of radius rad, each centred at a random column and at a row from
        /// 10 to n-11.
        /// </summary>
        static void Patches(System.Random rng, int n, System.Action<int, int, float> ink, int count, float keep, int rad)
        {
            for (int i = 0; i < count; i++)
            {
                int cx = rng.Next(n), cy = rng.Next(10, n - 10);
                for (int dy = -rad; dy <= rad; dy++)
                    for (int dx = -rad; dx <= rad; dx++)
                        if (dx * dx + dy * dy <= rad * rad) ink(cx + dx, cy + dy, keep);
            }
        }

        /// <summary>
        /// Keeps multiplied values between 0.4 and 1.5, so stacked marks never go fully black and
        /// brightening stops at 1.5.
        /// </summary>
        static float ClampWear(float value)
        {
            if (value < 0.4f) return 0.4f;
            if (value > 1.5f) return 1.5f;
            return value;
        }

        /// <summary>
        /// Deterministic string hash: it starts at 23 and folds in each character as h*31+c,
        /// letting the int wrap on overflow. Example: "a" gives 23*31+97 = 810.
        /// </summary>
        static int StableHash(string text)
        {
            int h = 23;
            for (int i = 0; i < text.Length; i++) h = h * 31 + text[i];
            return h;
        }

        /// <summary>
        /// Sets an enum property by parsing value within the UnityEngine enum named enumName; it
        /// skips quietly when either is missing or the property is read-only.
        /// </summary>
        static void SetEnum(object target, string prop, string enumName, string value)
        {
            PropertyInfo p = target.GetType().GetProperty(prop);
            Type e = QuietType(enumName, "UnityEngine");
            if (p == null || e == null || !p.CanWrite) return;
            p.SetValue(target, Enum.Parse(e, value), null);
        }

        /// <summary>
        /// Creates a named cylinder primitive and removes its collider at once, so the decoration
        /// adds no physics shape to the item.
        /// </summary>
        static GameObject NewCylinder(string name)
        {
            Type primType = QuietType("PrimitiveType", "UnityEngine");
            if (primType == null) return null;
            MethodInfo make = typeof(GameObject).GetMethod("CreatePrimitive", new Type[] { primType });
            if (make == null) return null;
            object cylinder = Enum.Parse(primType, "Cylinder");
            GameObject built = make.Invoke(null, new object[] { cylinder }) as GameObject;
            if ((object)built == null) return null;
            built.name = name;
            Type collider = QuietType("Collider", "UnityEngine");
            Component col = collider == null ? null : built.GetComponent(collider);
            if ((object)col != null) DestroyNow(col);
            return built;
        }

        /// <summary>
        /// Calls the first public static DestroyImmediate overload whose first parameter takes a
        /// Unity object, passing false as the second argument when the overload has one.
        /// </summary>
        static void DestroyNow(object obj)
        {
            MethodInfo pick = null;
            MethodInfo[] all = typeof(UnityEngine.Object).GetMethods(BindingFlags.Public | BindingFlags.Static);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].Name != "DestroyImmediate") continue;
                ParameterInfo[] ps = all[i].GetParameters();
                if (ps.Length >= 1 && typeof(UnityEngine.Object).IsAssignableFrom(ps[0].ParameterType)) { pick = all[i]; break; }
            }
            if (pick == null) return;
            if (pick.GetParameters().Length == 1) pick.Invoke(null, new object[] { obj });
            else pick.Invoke(null, new object[] { obj, false });
        }

        /// <summary>
        /// Returns a copy of donor made with Material's copy constructor, or null when there is no
        /// donor.
        /// </summary>
        static Material CopyMaterial(Material donor)
        {
            ConstructorInfo ctor = typeof(Material).GetConstructor(new Type[] { typeof(Material) });
            if (ctor != null && (object)donor != null) return ctor.Invoke(new object[] { donor }) as Material;
            return null;
        }

        /// <summary>
        /// Sets a float only when the material has that property.
        /// </summary>
        static void SetFloat(Material mat, string name, float value)
        {
            if ((object)mat == null || !mat.HasProperty(name)) return;
            MethodInfo set = typeof(Material).GetMethod("SetFloat", new Type[] { typeof(string), typeof(float) });
            if (set != null) set.Invoke(mat, new object[] { name, value });
        }

        /// <summary>
        /// Builds a vector value through its x, y and z fields and assigns it to the named
        /// transform property.
        /// </summary>
        static void SetVec(object transform, string prop, float x, float y, float z)
        {
            PropertyInfo p = transform.GetType().GetProperty(prop);
            if (p == null || !p.CanWrite) return;
            object vec = Activator.CreateInstance(p.PropertyType);
            Type type = p.PropertyType;
            type.GetField("x").SetValue(vec, x);
            type.GetField("y").SetValue(vec, y);
            type.GetField("z").SetValue(vec, z);
            p.SetValue(transform, vec, null);
        }

        /// <summary>
        /// Builds a rotation about the x axis as a quaternion, with x = sin(θ/2) and w = cos(θ/2).
        /// For 90° both come to about 0.7071.
        /// </summary>
        static void SetRotX(object transform, float degrees)
        {
            PropertyInfo p = transform.GetType().GetProperty("localRotation");
            if (p == null || !p.CanWrite) return;
            object quat = Activator.CreateInstance(p.PropertyType);
            Type type = p.PropertyType;
            float half = degrees * 0.5f * (float)Math.PI / 180f;
            type.GetField("x").SetValue(quat, (float)Math.Sin(half));
            type.GetField("y").SetValue(quat, 0f);
            type.GetField("z").SetValue(quat, 0f);
            type.GetField("w").SetValue(quat, (float)Math.Cos(half));
            p.SetValue(transform, quat, null);
        }

        /// <summary>
        /// Deactivates child objects carrying particle systems, lights, trail renderers or audio
        /// sources, inactive ones included. The clone's root is never deactivated, since that would
        /// hide the whole item.
        /// </summary>
        static void StripMagic(GameObject go)
        {
            string[] types = { "ParticleSystem", "Light", "TrailRenderer", "AudioSource" };
            for (int t = 0; t < types.Length; t++)
            {
                Type type = QuietType(types[t], "UnityEngine");
                if (type == null) { continue; }
                Component[] found = Kids(go, type);
                for (int i = 0; i < found.Length; i++)
                {
                    Component c = found[i];
                    if ((object)c == null || (object)c.gameObject == null) { continue; }
                    if ((object)c.gameObject == (object)go) continue;
                    c.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Makes every mesh visible. Particle and trail renderer objects are switched off. Every
        /// other renderer is enabled, and its object and each parent up to go are activated.
        /// Skinned renderers have off-screen updates turned off.
        /// </summary>
        static void ShowMesh(GameObject go)
        {
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            if (renderers == null) return;
            foreach (Renderer r in renderers)
            {
                if ((object)r == null) { continue; }
                string kind = r.GetType().Name;
                if (kind == "ParticleSystemRenderer" || kind == "TrailRenderer")
                {
                    r.gameObject.SetActive(false);
                    continue;
                }
                WakeChain(go, r.gameObject);
                var enabled = r.GetType().GetProperty("enabled");
                if (enabled != null && enabled.CanWrite) enabled.SetValue(r, true, null);
                if (kind == "SkinnedMeshRenderer")
                {
                    var offscreen = r.GetType().GetProperty("updateWhenOffscreen");
                    if (offscreen != null && offscreen.CanWrite) offscreen.SetValue(r, false, null);
                }
            }
        }

        /// <summary>
        /// Activates node and then each parent in turn, stopping after root or when a parent is
        /// missing.
        /// </summary>
        static void WakeChain(GameObject root, GameObject node)
        {
            while ((object)node != null)
            {
                node.SetActive(true);
                if ((object)node == (object)root) { return; }
                PropertyInfo parentProp = node.transform.GetType().GetProperty("parent");
                Transform parent = parentProp == null ? null : parentProp.GetValue(node.transform, null) as Transform;
                node = (object)parent == null ? null : parent.gameObject;
            }
        }

        /// <summary>
        /// Calls the non-generic GetComponentsInChildren(Type, bool) with inactive objects included
        /// and returns only the Component results; a missing overload gives an empty array.
        /// </summary>
        static Component[] Kids(GameObject go, Type type)
        {
            if ((object)go == null || type == null) { return new Component[0]; }
            MethodInfo pick = null;
            MethodInfo[] all = typeof(GameObject).GetMethods();
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].Name != "GetComponentsInChildren") continue;
                if (all[i].IsGenericMethod) continue;
                ParameterInfo[] ps = all[i].GetParameters();
                if (ps.Length == 2 && ps[0].ParameterType == typeof(Type) && ps[1].ParameterType == typeof(bool)) { pick = all[i]; break; }
            }
            IEnumerable found = pick == null ? null : pick.Invoke(go, new object[] { type, true }) as IEnumerable;
            if (found == null) { return new Component[0]; }
            List<Component> list = new List<Component>();
            foreach (object obj in found)
            {
                Component c = obj as Component;
                if ((object)c != null) list.Add(c);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Throws if ObjectDB is missing, unlike ZNetScene(), which returns null.
        /// </summary>
        static object Db()
        {
            Type t = AccessTools.TypeByName("ObjectDB");
            return AccessTools.Property(t, "instance").GetValue(null, null);
        }

        /// <summary>
        /// Returns null when the type or its instance property is missing, or before the scene
        /// exists.
        /// </summary>
        static object ZNetScene()
        {
            Type t = AccessTools.TypeByName("ZNetScene");
            PropertyInfo p = t == null ? null : AccessTools.Property(t, "instance");
            return p == null ? null : p.GetValue(null, null);
        }

        /// <summary>
        /// Looks up a name in this order: the database's GetItemPrefab, a scan of the item list
        /// ignoring case, the scene's hash table, a scan of that table's values ignoring case, and
        /// then the scene prefab list. The first hit wins, so an item prefab shadows a scene prefab
        /// with the same name.
        /// </summary>
        static GameObject FindPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Type odbType = AccessTools.TypeByName("ObjectDB");
            object db = odbType == null ? null : AccessTools.Property(odbType, "instance")?.GetValue(null, null);
            if (db != null)
            {
                MethodInfo get = AccessTools.Method(odbType, "GetItemPrefab", new Type[] { typeof(string) });
                if (get != null)
                {
                    GameObject direct = get.Invoke(db, new object[] { name }) as GameObject;
                    if ((object)direct != null) return direct;
                }
                IList byDrop = Get(db, "m_items") as IList;
                GameObject drop = FindInList(byDrop, name);
                if ((object)drop != null) return drop;
            }
            object zn = ZNetScene();
            if (zn != null)
            {
                IDictionary named = Get(zn, "m_namedPrefabs") as IDictionary;
                if (named != null)
                {
                    object hash = RealHash(name);
                    // A hash hit returns its entry at once, even if that entry is not a
                    // GameObject.
                    if (hash != null && named.Contains(hash)) return named[hash] as GameObject;
                    foreach (object v in named.Values)
                    {
                        GameObject g = v as GameObject;
                        if ((object)g != null && string.Equals(g.name, name, StringComparison.OrdinalIgnoreCase)) return g;
                    }
                }
                GameObject prefab = FindInList(Get(zn, "m_prefabs") as IList, name);
                if ((object)prefab != null) return prefab;
            }
            return null;
        }

        /// <summary>
        /// True when a live Unity object in list has exactly this name; destroyed entries are
        /// ignored.
        /// </summary>
        static bool ListHas(IList list, string name)
        {
            if (list == null || string.IsNullOrEmpty(name)) return false;
            foreach (object obj in list)
            {
                UnityEngine.Object asObj = obj as UnityEngine.Object;
                if (!Alive(asObj)) continue;
                if (asObj.name == name) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first GameObject whose name equals name, ignoring case.
        /// </summary>
        static GameObject FindInList(IList list, string name)
        {
            if (list == null) return null;
            foreach (object obj in list)
            {
                GameObject go = obj as GameObject;
                if ((object)go != null && string.Equals(go.name, name, StringComparison.OrdinalIgnoreCase)) return go;
            }
            return null;
        }

        static bool ContainsGo(IList list, GameObject go)
        {
            // Compares references through object rather than through Unity's overloaded equality.
            foreach (object obj in list) if (obj == (object)go) return true;
            return false;
        }

        /// <summary>
        /// Removes every Unity object named exactly name, walking backwards so each removal keeps
        /// the remaining indices valid.
        /// </summary>
        static void RemoveNamed(IList list, string name)
        {
            if (list == null) return;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                UnityEngine.Object asObj = list[i] as UnityEngine.Object;
                if ((object)asObj != null && asObj.name == name) list.RemoveAt(i);
            }
        }

        /// <summary>
        /// Reads an instance field by name, public or not; returns null for a null target or a
        /// missing field.
        /// </summary>
        static object Get(object target, string field)
        {
            if (target == null) return null;
            FieldInfo f = target.GetType().GetField(field, Flags);
            return f == null ? null : f.GetValue(target);
        }

        /// <summary>
        /// Writes an instance field by name; a null target or a missing field is ignored.
        /// </summary>
        static void Set(object target, string field, object value)
        {
            if (target == null) return;
            FieldInfo f = target.GetType().GetField(field, Flags);
            if (f == null) return;
            f.SetValue(target, value);
        }
    }
}
