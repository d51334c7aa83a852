// The host's part: loads the plug-in as the mod loader does, drives the game's events on the stock
// world in the order the game runs them, and prints what the plug-in made of each.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using static LongBo.Example.StockWorld;

namespace LongBo.Example
{
    public static class Program
    {
        /// <summary>
        /// The eight staff ids, used to count staffs by id rather than by scanning item lists.
        /// </summary>
        private static readonly string[] Ids = StockWorld.StaffIds;

        public static void Main()
        {
            // Every number below is printed through string concatenation or ToString, which follow
            // the current culture; invariant culture keeps decimals as "0.5" rather than "0,5".
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            StockWorld world = new StockWorld();

            Title("Loading the plug-in");
            GameObject manager = new GameObject("BepInEx_Manager");
            // LoadPlugin loads the Game, VNEI and LongBo assemblies, then adds the first LongBo
            // type that carries [BepInPlugin] to this manager as a component.
            StockWorld.LoadPlugin(manager);
            Console.WriteLine("Config: BepInEx/config/dev.longbo.polearms.cfg (edit it and run again)");
            Console.WriteLine("Harmony: " + Patches());
            // A second instance on another manager; comparing its patch count with the line above
            // shows whether the plug-in patches again.
            StockWorld.LoadPlugin(new GameObject("Second_Manager"));
            Console.WriteLine("After a second plug-in instance: " + Patches());

            Title("Main menu (no world, FrozenFuel not loaded yet)");
            // Built with no ZNet, as in the main menu, and with FrozenFuel left out of m_items;
            // MakeObjectDB fills the lists while the object is inactive, so its Awake already sees
            // them.
            ObjectDB menu = world.MakeObjectDB("FrozenFuel");
            Console.WriteLine("Rime Bō's recipe in the menu: " + Materials(menu.m_recipes.First(r => r.name == "Recipe_BBL_BoRime")));
            // Four counts: staff prefabs in m_items, ids that GetItemPrefab resolves, staff
            // recipes, and those with a crafting station; a gap between the first two shows the
            // list and the lookup disagree.
            Console.WriteLine("Staffs in ObjectDB: " + Staffs(menu.m_items).Count + ", by hash: " + Ids.Count(id => menu.GetItemPrefab(id) != null)
                + ", recipes: " + menu.m_recipes.Count(r => r.name.StartsWith("Recipe_BBL_"))
                + ", bound to a station: " + menu.m_recipes.Count(r => r.name.StartsWith("Recipe_BBL_") && r.m_craftingStation != null));
            // The menu database is destroyed before EnterWorld makes the world's own.
            UnityEngine.Object.Destroy(menu.gameObject);

            Title("World Midgard (ZNet, ObjectDB, ZNetScene)");
            // EnterWorld creates ZNet first, then ObjectDB, then ZNetScene, each filled before it
            // wakes.
            world.EnterWorld("Midgard");
            // Kept, so the later sections can compare these prefab objects with what the database
            // holds after shutdown and in the second world.
            List<GameObject> staffs = Staffs(ObjectDB.instance.m_items);
            foreach (GameObject staff in staffs) PrintStaff(staff);
            // Staffs are counted in m_prefabs by name and in m_namedPrefabs by each id's
            // GetStableHashCode; the last part lists any BBL_fx_ prefabs that were added to
            // ZNetScene.
            Console.WriteLine("ZNetScene: " + Staffs(ZNetScene.instance.m_prefabs).Count + " staffs in m_prefabs, "
                + Ids.Count(id => ZNetScene.instance.m_namedPrefabs.ContainsKey(id.GetStableHashCode())) + " in m_namedPrefabs; novas with a ZNetView: "
                + string.Join(", ", ZNetScene.instance.m_prefabs.Where(p => p.name.StartsWith("BBL_fx_")).Select(p => p.name)));
            Console.WriteLine("Status list: " + string.Join(", ", ObjectDB.instance.m_StatusEffects.Select(s => s.name + " " + s.m_ttl + " s")));

            Title("Placing a Forgeshogun_stone and standing at it");
            // SpawnLocalPlayer also sets Player.m_localPlayer, which game code reads as the local
            // player.
            Player player = world.SpawnLocalPlayer();
            InventoryGui gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            foreach (string forge in new[] { "Forgeshogun_stone", "Forgeshogun_black" })
            {
                // Place instantiates a tracked copy at z = -3, so the player stands at a live
                // station and not at the prefab.
                GameObject placed = world.Place(world.Find(forge), new Vector3(0f, 0f, -3f));
                player.SetCraftingStation(placed.GetComponent<CraftingStation>());
                // The panel fills m_availableRecipes from the station the player was just given.
                gui.UpdateCraftingPanel();
                Console.WriteLine(placed.name + ": the crafting panel lists " + string.Join(", ", gui.m_availableRecipes.Select(r => r.name))
                    + " (recipes at this forge: " + ObjectDB.instance.m_recipes.Count(r => r.m_craftingStation == placed.GetComponent<CraftingStation>()) + ")");
            }
            Console.WriteLine("The player knows " + string.Join(", ", player.m_knownStations) + " and " + player.m_knownMaterial.Count + " materials");

            Title("An Infernal hit");
            // An enemy in ForestMonsters with 1000 health, so a single hit cannot kill it.
            Character greydwarf = world.Enemy("Greydwarf", new Vector3(0f, 0f, 3f));
            // Staff returns null when the live database has no prefab with that id.
            if (Staff("BBL_BoInfernal") == null) Console.WriteLine("Infernal Bō is disabled in the config.");
            else
            {
                // Strike builds the HitData from the staff's damages and attack force, sets the
                // status hash to 0 when the staff has no attack status, then calls Damage on the
                // target.
                StockWorld.Strike(player, Staff("BBL_BoInfernal"), greydwarf);
                HitData hit = greydwarf.m_hits.Last();
                Console.WriteLine("Greydwarf took " + hit.m_damage.m_fire + " fire; the burn it started: " + greydwarf.m_burnDamage
                    + "; status hash left on the hit: " + hit.m_statusEffectHash + ", statuses: " + greydwarf.m_statusEffects.Count);
            }

            Title("Storm and Rime slams");
            Character wolf = world.Enemy("Wolf (tamed)", new Vector3(1f, 0f, 2.5f));
            wolf.m_tamed = true;
            Character skeleton = world.Enemy("Skeleton (dead)", new Vector3(-1f, 0f, 2.5f));
            Character troll = world.Enemy("Troll (outside the ring)", new Vector3(0f, 0f, 9f));
            Player ally = world.Spawn<Player>("Ally (a player)", new Vector3(0.5f, 0f, 1.5f), Character.Faction.Players);
            // The targets cover the cases a slam may sort out: an enemy, a tamed wolf, a dead
            // skeleton, a troll 9 units away and a player ally.
            Character[] all = { greydwarf, wolf, skeleton, troll, ally };
            foreach (string id in new[] { "BBL_BoStorm", "BBL_BoRime" })
            {
                if (Staff(id) == null) { Console.WriteLine(id + " is disabled in the config."); continue; }
                // Set again on each pass, so each staff's slam meets a dead skeleton whatever the
                // previous slam did to it.
                skeleton.m_health = 0f;
                // Hit counts before the slam, so only this slam's hits are read below.
                Dictionary<Character, int> before = all.ToDictionary(c => c, c => c.m_hits.Count);
                // Secondary clones the staff's secondary attack, gives the clone the player and
                // the item, and runs DoAreaAttack.
                StockWorld.Secondary(player, Staff(id));
                Console.WriteLine(Staff(id).GetComponent<ItemDrop>().m_itemData.m_shared.m_name + " slams:");
                foreach (Character c in all)
                {
                    List<HitData> hits = c.m_hits.Skip(before[c]).ToList();
                    // A pulse is a hit with no push, some frost and no blunt; every other new hit
                    // is slam damage, and only the first of them is shown. For example, push 0,
                    // frost 6, blunt 0 counts as a pulse.
                    List<HitData> pulses = hits.Where(h => h.m_pushForce == 0f && h.m_damage.m_frost > 0f && h.m_damage.m_blunt == 0f).ToList();
                    HitData slam = hits.Except(pulses).FirstOrDefault();
                    Console.WriteLine("  " + c.name + ": " + (slam == null ? "not hit by the slam" : "slam " + slam.m_damage.GetTotalDamage() + " damage, push "
                        + slam.m_pushForce + ", stagger x" + slam.m_staggerMultiplier) + "; frost pulses: "
                        + (pulses.Count == 0 ? "none" : pulses.Count + " x " + pulses[0].m_damage.m_frost + " frost, chill " + string.Join(", ", c.m_statusEffects.Select(s => s.name).Distinct())));
                }
            }
            // FindObjectsOfTypeAll also returns inactive objects; the "(Clone)" suffix keeps
            // spawned copies and leaves out the effect prefabs.
            Console.WriteLine("Effects in the world: " + string.Join(", ", Resources.FindObjectsOfTypeAll<GameObject>()
                .Where(g => g.name.StartsWith("BBL_fx_") && g.name.EndsWith("(Clone)")).Select(g => g.name)));

            Title("A staff dropped into the world");
            GameObject dropped = world.Place(staffs[0], new Vector3(2f, 0f, 0f));
            // The dropped copy's m_dropPrefab is compared with the prefab it was copied from.
            GameObject dropPrefab = dropped.GetComponent<ItemDrop>().m_itemData.m_dropPrefab;
            Console.WriteLine(dropped.name + " drops as " + dropPrefab.name + (dropPrefab == staffs[0] ? " (the staff's prefab)" : " (not the staff's prefab)"));

            Title("VNEI's index");
            VNEI.Logic.Indexing.IndexAll();
            Console.WriteLine("VNEI indexed " + VNEI.Logic.Indexing.Indexed.Count + " items, " + VNEI.Logic.Indexing.Indexed.Count(n => n.StartsWith("BBL_")) + " of them staffs");

            Title("Leaving the world");
            // Held in locals, so their lists can still be read after ZNet.Shutdown and before
            // LeaveWorld destroys them.
            ObjectDB db = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            ZNet.instance.Shutdown();
            Console.WriteLine("After ZNet.Shutdown: staffs in ObjectDB " + Staffs(db.m_items).Count + ", recipes " + db.m_recipes.Count(r => r.name.StartsWith("Recipe_BBL_"))
                + ", in ZNetScene " + Staffs(scene.m_prefabs).Count + "; staff prefabs kept: " + staffs.Count(s => s != null));
            // LeaveWorld calls Shutdown again only if ZNet.instance is still set, then destroys
            // the ZNet, ObjectDB and ZNetScene objects.
            world.LeaveWorld();

            Title("A second world, Ashlands");
            world.EnterWorld("Ashlands");
            List<GameObject> again = Staffs(ObjectDB.instance.m_items);
            // Contains compares references, so this counts staffs that are the very objects from
            // the first world.
            Console.WriteLine("Staffs in ObjectDB: " + again.Count + ", the same prefabs as before: " + again.Count(s => staffs.Contains(s))
                + ", in ZNetScene: " + Staffs(ZNetScene.instance.m_prefabs).Count);
            // Dispose leaves the world, destroys every object the StockWorld made and clears
            // m_localPlayer.
            world.Dispose();
        }

        private static void Title(string text)
        {
            Console.WriteLine();
            Console.WriteLine("== " + text);
        }

        private static void PrintStaff(GameObject staff)
        {
            ItemDrop.ItemData.SharedData shared = staff.GetComponent<ItemDrop>().m_itemData.m_shared;
            Console.WriteLine();
            Console.WriteLine(shared.m_name + " (" + staff.name + "): " + shared.m_description);
            List<string> damages = new List<string>();
            // Each public field of DamageTypes is read as a float; Substring(2) strips "m_", so
            // m_slash 35 with 0 per level prints "slash 35 (+0)", and types with both values zero
            // are left out.
            foreach (FieldInfo f in typeof(HitData.DamageTypes).GetFields())
            {
                float q1 = (float)f.GetValue(shared.m_damages), per = (float)f.GetValue(shared.m_damagesPerLevel);
                if (q1 != 0f || per != 0f) damages.Add(f.Name.Substring(2) + " " + q1 + " (+" + per + ")");
            }
            Console.WriteLine("  damage " + string.Join(", ", damages) + "; durability " + shared.m_maxDurability + " (+" + shared.m_durabilityPerLevel
                + "), block " + shared.m_blockPower + ", knockback " + shared.m_attackForce + ", weight " + shared.m_weight
                + ", max quality " + shared.m_maxQuality + ", stamina " + shared.m_attack.m_attackStamina);
            Recipe recipe = ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_" + staff.name);
            Console.WriteLine("  recipe: " + Materials(recipe)
                + " at " + (recipe.m_craftingStation == null ? "no station" : recipe.m_craftingStation.name) + " level " + recipe.m_minStationLevel
                + ", repaired at " + (recipe.m_repairStation == null ? "no station" : recipe.m_repairStation.name));
            Attack s = shared.m_secondaryAttack;
            // Radius, multipliers and effects are printed only for an Area secondary attack.
            Console.WriteLine("  secondary: " + s.m_attackType + " '" + s.m_attackAnimation + "', stamina " + s.m_attackStamina
                + (s.m_attackType != Attack.AttackType.Area ? "" : ", radius " + s.m_attackRayWidth + ", damage x" + s.m_damageMultiplier + ", knockback x"
                    + s.m_forceMultiplier + ", stagger x" + s.m_staggerMultiplier + ", effects: " + string.Join(", ", s.m_triggerEffect.m_effectPrefabs.Select(e => Effect(e.m_prefab)))));
            Console.WriteLine("  attack status: " + (shared.m_attackStatusEffect == null ? "none" : shared.m_attackStatusEffect.name + " (" + shared.m_attackStatusEffect.m_ttl + " s)"));
            // A staff with an empty icon array prints "none".
            Sprite icon = shared.m_icons.Length == 0 ? null : shared.m_icons[0];
            Console.WriteLine("  icon: " + (icon == null ? "none" : icon.name + " " + icon.texture.width + "x" + icon.texture.height) + "; look: " + Look(staff));
        }

        private static string Materials(Recipe recipe)
        {
            // Each material prints as name and amount; the per-level amount is added only when
            // above zero, as in "Wood x10 (+5)".
            return string.Join(", ", recipe.m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount + (r.m_amountPerLevel > 0 ? " (+" + r.m_amountPerLevel + ")" : "")));
        }

        private static string Patches()
        {
            // GetAllPatchedMethods covers every Harmony instance in the process, not only the
            // plug-in's; transpilers are not counted in the sum.
            IEnumerable<HarmonyLib.Patches> patched = HarmonyLib.Harmony.GetAllPatchedMethods().Select(HarmonyLib.Harmony.GetPatchInfo);
            return patched.Count() + " game methods patched, " + patched.Sum(p => p.Prefixes.Count + p.Postfixes.Count + p.Finalizers.Count) + " patches";
        }

        private static string Effect(GameObject fx)
        {
            if (!fx.name.StartsWith("BBL_fx_")) return fx.name;
            // Stock effects print by name only; plug-in effects also show the x scale, every
            // non-Transform component including inactive children, and each particle start delay,
            // where 0.4 prints "0.4" and 0.35 prints "0.35".
            return fx.name + " (scale " + fx.transform.localScale.x.ToString("0.00") + ", parts " + string.Join(" ", fx.GetComponentsInChildren<Component>(true)
                .Where(c => !(c is Transform)).Select(c => c.GetType().Name)) + ", start delays " + string.Join(" ", fx.GetComponentsInChildren<ParticleSystem>(true)
                .Select(p => p.main.startDelay.constant.ToString("0.0#"))) + ")";
        }

        private static string Look(GameObject staff)
        {
            // Only enabled renderers count toward the look; disabled ones are skipped.
            Renderer[] shown = staff.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).ToArray();
            Transform tip = staff.GetComponentsInChildren<Transform>(true).First(t => t.name == "tip");
            string trail = ", trail tip at " + tip.localPosition;
            Renderer model = shown.FirstOrDefault(r => r.name == "LongBo_Model");
            if (model != null)
            {
                Mesh mesh = model.GetComponent<MeshFilter>().sharedMesh;
                // Length is the diagonal of the mesh bounds: a mesh from (-0.0548, -0.0548, -2.54)
                // to (0.0548, 0.0548, 1.774) gives a size of (0.1096, 0.1096, 4.314), printed as
                // "4.32".
                return "painted model " + mesh.name + " (" + mesh.vertices.Length + " vertices, " + mesh.bounds.size.magnitude.ToString("0.00") + " long, texture "
                    + model.sharedMaterial.GetTexture("_MainTex").name + ")" + trail;
            }
            // The Length check is needed because All returns true for an empty array, which would
            // label a staff with no shown renderers as plain.
            if (shown.Length > 0 && shown.All(r => r.transform.parent.name == "LongBo_Plain"))
                return "plain, " + string.Join(" ", shown.Select(r => r.name)) + trail;
            return "the atgeir's own" + trail;
        }
    }
}
