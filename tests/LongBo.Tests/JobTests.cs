using System.IO;
using System.Linq;
using HarmonyLib;
using LongBo.Example;
using UnityEngine;
using static LongBo.Example.StockWorld;
using Xunit;

namespace LongBo.Tests
{
    /// <summary>One test for each job the plug-in offers.</summary>
    public class JobTests : PluginTest
    {
        [Fact]
        public void Load_BindsTheConfigAndPatchesEachMethodOnce()
        {
            StockWorld.LoadPlugin(new GameObject("Second_Manager"));
            string config = File.ReadAllText(ConfigPath);
            Assert.Contains("[General]", config);
            Assert.Contains("Damage multiplier = 1", config);
            Assert.Contains("Use new models = true", config);
            // These checks pass only if this load, on a second manager object, left each of the 13
            // patched methods with at most one prefix, postfix and finalizer, all owned by the
            // plug-in's Guid.
            Patches[] patched = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo).ToArray();
            Assert.Equal(13, patched.Length);
            Assert.All(patched, p => Assert.True(p.Prefixes.Count <= 1 && p.Postfixes.Count <= 1 && p.Finalizers.Count <= 1));
            Assert.All(patched, p => Assert.Equal(new[] { LongBoPlugin.Guid }, p.Owners));
        }

        [Fact]
        public void MainMenu_ListsTheStaffsWithoutStationsOrSpawnTable()
        {
            // No ZNet is made, so this is the main-menu database. The staffs are listed and found
            // by id, but their recipes get no station and the spawn table gets no staffs.
            ObjectDB menu = World.MakeObjectDB();
            Assert.Equal(Ids, Staffs(menu.m_items).Select(s => s.name));
            Assert.All(Ids, id => Assert.Equal(id, menu.GetItemPrefab(id).name));
            Assert.All(menu.m_recipes.Where(r => r.name.StartsWith("Recipe_BBL_")), r => Assert.Null(r.m_craftingStation));
            Assert.Empty(Staffs(World.MakeZNetScene().m_prefabs));

            GameObject holder = new GameObject("Copies");
            holder.SetActive(false);
            ObjectDB stock = holder.AddComponent<ObjectDB>();
            stock.m_items.AddRange(World.Items);
            ObjectDB copy = holder.AddComponent<ObjectDB>();
            // A fresh ObjectDB filled by CopyOtherDB must hold the staffs too, and each must be
            // found by id through GetItemPrefab.
            copy.CopyOtherDB(stock);
            Assert.Equal(Ids, Staffs(copy.m_items).Select(s => s.name));
            Assert.All(Ids, id => Assert.NotNull(copy.GetItemPrefab(id)));
            UnityEngine.Object.Destroy(holder);
        }

        [Fact]
        public void World_PublishesItemsRecipesStationsSpawnTableAndStatuses()
        {
            // The network object wakes last here, so its own pass does the publishing.
            World.MakeObjectDB();
            World.MakeZNetScene();
            World.MakeZNet("Midgard");
            foreach (string id in Ids)
            {
                GameObject staff = Staff(id);
                Assert.Contains(staff, ObjectDB.instance.m_items);
                // Every recipe has 3 materials, and the station it is crafted at is the same
                // object it is repaired at.
                Assert.Equal(3, RecipeOf(id).m_resources.Length);
                Assert.NotNull(RecipeOf(id).m_craftingStation);
                Assert.Same(RecipeOf(id).m_craftingStation, RecipeOf(id).m_repairStation);
                Assert.Contains(staff, ZNetScene.instance.m_prefabs);
                // ZNetScene's named lookup is keyed by the stable hash of the id, so each staff
                // must be registered under its own name.
                Assert.Same(staff, ZNetScene.instance.m_namedPrefabs[id.GetStableHashCode()]);
            }
            Assert.Equal("BBL_SE_InfernalBurn", Shared("BBL_BoInfernal").m_attackStatusEffect.name);
            Assert.Equal("BBL_SE_RimeChill", Shared("BBL_BoRime").m_attackStatusEffect.name);
            Assert.Contains("Registered 8 staffs.", Log.ToString());

            // In the next world the item database wakes last; the spawn table and stations still get the staffs.
            World.LeaveWorld();
            World.MakeZNet("Midgard");
            World.MakeZNetScene();
            World.MakeObjectDB();
            Assert.Contains(Staff("BBL_BoIron"), ZNetScene.instance.m_prefabs);
            Assert.NotNull(RecipeOf("BBL_BoIron").m_craftingStation);
        }

        [Fact]
        public void Stats_AreWrittenFromTheDefinitions()
        {
            World.MakeObjectDB();
            ItemDrop.ItemData data = Staff("BBL_BoIron").GetComponent<ItemDrop>().m_itemData;
            ItemDrop.ItemData.SharedData s = data.m_shared;
            Assert.Equal("Iron Bō", s.m_name);
            Assert.StartsWith("Iron on the ends", s.m_description);
            Assert.Equal(new HitData.DamageTypes { m_blunt = 40f, m_pierce = 15f, m_poison = 10f }, s.m_damages);
            Assert.Equal(new HitData.DamageTypes { m_blunt = 4f, m_pierce = 1.5f, m_poison = 2f }, s.m_damagesPerLevel);
            Assert.Equal((250f, 50f, 28f, 40f, 2.6f, 4), (s.m_maxDurability, s.m_durabilityPerLevel, s.m_blockPower, s.m_attackForce, s.m_weight, s.m_maxQuality));
            Assert.Equal((12f, 24f), (s.m_attack.m_attackStamina, s.m_secondaryAttack.m_attackStamina));
            // A new item's own durability starts at the shared maximum of 250, at quality 1.
            Assert.Equal((250f, 1), (data.m_durability, data.m_quality));
        }

        [Fact]
        public void Recipes_TakeTheirMaterialsFromTheDefinitions()
        {
            World.MakeObjectDB();
            // Each entry reads as name, amount and extra per upgrade level. For example, "Flametal
            // x16+8" is 16 Flametal, plus 8 more for each level.
            Assert.Equal(new[] { "Blackwood x8+0", "Flametal x16+8", "CharredBone x4+0" },
                RecipeOf("BBL_BoInfernal").m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount + "+" + r.m_amountPerLevel));
            Assert.Same(Staff("BBL_BoInfernal").GetComponent<ItemDrop>(), RecipeOf("BBL_BoInfernal").m_item);

            // A material added to a world's item database after it woke completes the recipe on the next pass.
            World.LeaveWorld();
            World.MakeZNet("Midgard");
            World.MakeObjectDB("FrozenFuel");
            World.MakeZNetScene();
            ObjectDB.instance.m_items.Add(World.Find("FrozenFuel"));
            // Adding to m_items runs no plug-in code, so UpdateRegisters is called by hand. The
            // count of 3 afterward matches the full recipe checked in the world test.
            ObjectDB.instance.UpdateRegisters();
            Assert.Equal(3, RecipeOf("BBL_BoRime").m_resources.Length);
        }

        [Fact]
        public void Stations_FollowTheDefaultListsAndLevels()
        {
            World.EnterWorld("Midgard");
            Assert.Equal(("Forgeshogun_stone", 1), (RecipeOf("BBL_BoWood").m_craftingStation.name, RecipeOf("BBL_BoWood").m_minStationLevel));
            Assert.Equal(("Forgeshogun_stone", 3), (RecipeOf("BBL_BoIron").m_craftingStation.name, RecipeOf("BBL_BoIron").m_minStationLevel));
            Assert.Equal(("Forgeshogun_black", 1), (RecipeOf("BBL_BoRime").m_craftingStation.name, RecipeOf("BBL_BoRime").m_minStationLevel));

            // "nothing" names no prefab and the Iron staff ends at forge. Its own configured
            // level, 5, replaces its tier's level of 3.
            Restart("[BBL_BoIron]\nStation prefabs = nothing, forge\nStation level = 5\n");
            GameObject[] forges = World.Prefabs.Where(p => p.name.StartsWith("Forgeshogun")).ToArray();
            World.Prefabs.RemoveAll(p => p.name.StartsWith("Forgeshogun"));
            World.Recipes.Clear();
            World.EnterWorld("Midgard");
            // With the Shogun forges gone, each tier falls back to piece_workbench, forge or
            // blackforge at level 1, unless the config says otherwise.
            Assert.Equal(("piece_workbench", 1), (RecipeOf("BBL_BoWood").m_craftingStation.name, RecipeOf("BBL_BoWood").m_minStationLevel));
            Assert.Equal(("forge", 1), (RecipeOf("BBL_BoBronze").m_craftingStation.name, RecipeOf("BBL_BoBronze").m_minStationLevel));
            Assert.Equal(("forge", 5), (RecipeOf("BBL_BoIron").m_craftingStation.name, RecipeOf("BBL_BoIron").m_minStationLevel));
            Assert.Equal(("blackforge", 1), (RecipeOf("BBL_BoRime").m_craftingStation.name, RecipeOf("BBL_BoRime").m_minStationLevel));

            // The next run keeps that config file; with the Shogun tables back each tier's level returns.
            Restart(File.ReadAllText(ConfigPath));
            World.Prefabs.AddRange(forges);
            World.EnterWorld("Midgard");
            // Bronze, which had forge at level 1 in the last world, returns to Forgeshogun_stone
            // at level 2. So the file written by that run does not pin the fallback station.
            Assert.Equal(("Forgeshogun_stone", 2), (RecipeOf("BBL_BoBronze").m_craftingStation.name, RecipeOf("BBL_BoBronze").m_minStationLevel));
        }

        [Fact]
        public void PlacedForge_TakesItsGroupsRecipesAndTheCraftingPanelListsThem()
        {
            World.EnterWorld("Midgard");
            Player player = World.SpawnLocalPlayer();
            CraftingStation forge = World.Place(World.Find("Forgeshogun_stone"), Vector3.zero).GetComponent<CraftingStation>();
            // Placing a stone Shogun forge makes it the station of the first five staffs in Ids,
            // while the later staffs keep their other stations.
            Assert.All(Ids.Take(5), id => Assert.Same(forge, RecipeOf(id).m_craftingStation));
            Assert.All(Ids.Skip(5), id => Assert.NotSame(forge, RecipeOf(id).m_craftingStation));
            // The player learns the forge and its materials when the forge is placed near them.
            // The next case shows this also happens once a forge is used.
            Assert.Contains("$piece_forgeshogun_stone", player.m_knownStations);
            Assert.Contains("$item_flametal", player.m_knownMaterial);

            player.SetCraftingStation(forge);
            InventoryGui gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            gui.UpdateCraftingPanel();
            // Only the staff recipes are compared, and in Ids order, so the panel must list
            // exactly the five this forge crafts.
            Assert.Equal(Ids.Take(5).Select(id => "Recipe_" + id), gui.m_availableRecipes.Select(r => r.name).Where(n => n.StartsWith("Recipe_BBL_")));
            UnityEngine.Object.Destroy(gui.gameObject);

            // A forge that starts before the player spawns, as at a base while the world loads, teaches once it is used.
            Player.m_localPlayer = null;
            CraftingStation early = World.Place(World.Find("Forgeshogun_stone"), Vector3.zero).GetComponent<CraftingStation>();
            Player next = World.SpawnLocalPlayer();
            next.SetCraftingStation(early);
            Assert.Contains("$piece_forgeshogun_stone", next.m_knownStations);
        }

        [Fact]
        public void Look_IconPaintedModelOrPlainStaffAndTrailOnTheShaft()
        {
            World.MakeObjectDB();
            GameObject staff = Staff("BBL_BoIron");
            Sprite icon = Shared("BBL_BoIron").m_icons.Single();
            Assert.Equal(("BBL_BoIron", 16), (icon.name, icon.texture.width));
            Renderer[] shown = staff.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).ToArray();
            Assert.Equal("LongBo_Model", Assert.Single(shown).name);
            // The mesh runs from -2.0 to 1.774 along z, and the tip child sits at world z -2. So
            // the tip point lies on the shaft's end.
            Bounds placed = shown[0].GetComponent<MeshFilter>().sharedMesh.bounds;
            Assert.Equal(-2.0, placed.min.z, 3);
            Assert.Equal(1.774, placed.max.z, 3);
            Transform tip = staff.GetComponentsInChildren<Transform>(true).First(t => t.name == "tip");
            Assert.Equal(-2f, tip.position.z, 3);

            Restart("[General]\nUse new models = false\n");
            World.MakeObjectDB();
            shown = Staff("BBL_BoIron").GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).ToArray();
            // With the new models off, the four plain parts are the only shown renderers, in this
            // order, under LongBo_Plain.
            Assert.Equal(new[] { "shaft", "grip_wrap", "cap_tip", "cap_butt" }, shown.Select(r => r.name));
            Assert.All(shown, r => Assert.Equal("LongBo_Plain", r.transform.parent.name));
            Assert.Equal(new Color(0.55f, 0.46f, 0.36f, 1f), shown[0].sharedMaterial.color);
            Assert.Equal(128, shown[2].sharedMaterial.GetTexture("_MainTex").width);
            // Blackmetal's scratches brighten its caps, so the wear map keeps values above white.
            Renderer cap = Staff("BBL_BoBlackmetal").GetComponentsInChildren<Renderer>(true).First(r => r.name == "cap_tip");
            // Only a texture made in RGBAHalf keeps a channel above 1, since SetPixels clamps
            // every other format to the 0 to 1 range.
            Assert.Contains(((Texture2D)cap.sharedMaterial.GetTexture("_MainTex")).GetPixels(), p => p.r > 1f);
        }

        [Fact]
        public void GroundSlam_IsAnAreaCopyOfTheSledgeSlamWithAVisualNova()
        {
            World.EnterWorld("Midgard");
            Attack slam = Shared("BBL_BoStorm").m_secondaryAttack;
            Assert.Equal((Attack.AttackType.Area, "swing_sledge"), (slam.m_attackType, slam.m_attackAnimation));
            Assert.Equal((3f, 28f, 0.9f, 4.41f, 2f), (slam.m_attackRayWidth, slam.m_attackStamina, slam.m_damageMultiplier, slam.m_forceMultiplier, slam.m_staggerMultiplier));
            Assert.Equal(new[] { "vfx_sledge_hit", "BBL_fx_StormSlamNova", "sfx_weapons_lightning_impact" }, slam.m_triggerEffect.m_effectPrefabs.Select(e => e.m_prefab.name));
            // The sledge's own attack still has a single trigger effect, so the slam's
            // three-effect list is a copy and not the sledge's list extended.
            Assert.Single(World.Find("SledgeIron").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_triggerEffect.m_effectPrefabs);

            GameObject nova = slam.m_triggerEffect.m_effectPrefabs[1].m_prefab;
            // The nova's scale is checked to 4 places against 3/7, about 0.4286.
            Assert.Equal(3f / 7f, nova.transform.localScale.x, 4);
            Assert.Equal(new[] { "ZSFX", "LightFlicker" }, nova.GetComponentsInChildren<Component>(true).Where(c => !(c is Transform || c is ParticleSystem)).Select(c => c.GetType().Name));
            Assert.Equal(new[] { 0f, 0.2f }, nova.GetComponentsInChildren<ParticleSystem>(true).Select(p => (float)System.Math.Round(p.main.startDelay.constant, 3)));
            // Hierarchy scaling makes the particles follow the nova's transform scale, so the
            // scale set above shrinks them too.
            Assert.All(nova.GetComponentsInChildren<ParticleSystem>(true), p => Assert.Equal(ParticleSystemScalingMode.Hierarchy, p.main.scalingMode));
            Assert.Equal((0f, 0.2f, 0.1f), ((float)System.Math.Round(nova.GetComponent<ZSFX>().m_minDelay, 3), (float)System.Math.Round(nova.GetComponent<ZSFX>().m_maxDelay, 3), nova.GetComponent<LightFlicker>().m_fadeInDuration));
            Assert.Contains(ZNetScene.instance.m_prefabs, p => p.name == "BBL_fx_InfernalSlamNova");
            // The Infernal nova is in the spawn table and the Storm nova is not, so registration
            // there differs per staff.
            Assert.DoesNotContain(ZNetScene.instance.m_prefabs, p => p.name == "BBL_fx_StormSlamNova");
        }

        [Fact]
        public void InfernalHit_TakesTheMarkerOffAndScalesTheBurn()
        {
            World.EnterWorld("Midgard");
            Player player = World.SpawnLocalPlayer();
            Character target = Enemy("Greydwarf", new Vector3(0f, 0f, 2f));
            StockWorld.Strike(player, Staff("BBL_BoInfernal"), target);
            Assert.Equal(30f, target.m_burnDamage);
            // The burn is checked on the target as 30. The recorded hit carries status effect hash
            // 0, so the marker is not applied as a status.
            Assert.Equal(0, target.m_hits.Single().m_statusEffectHash);
        }

        [Fact]
        public void RimeSlam_PulsesFrostOnlyOnLivingUntamedEnemiesInTheRing()
        {
            World.EnterWorld("Midgard");
            Player player = World.SpawnLocalPlayer();
            Character inside = Enemy("Greydwarf", new Vector3(0f, 0f, 3f));
            Character outside = Enemy("Troll", new Vector3(0f, 0f, 9f));
            Character tamed = Enemy("Wolf", new Vector3(1f, 0f, 2.5f));
            tamed.m_tamed = true;
            Character dead = Enemy("Skeleton", new Vector3(-1f, 0f, 2.5f));
            dead.m_health = 0f;
            Character ally = World.Spawn<Player>("Ally", new Vector3(0.5f, 0f, 1.5f), Character.Faction.Players);
            StockWorld.Secondary(player, Staff("BBL_BoRime"));

            // The Greydwarf's first hit is the slam itself, and the hits after it are the frost
            // pulses.
            HitData[] pulses = inside.m_hits.Skip(1).ToArray();
            Assert.Equal(2, pulses.Length);
            Assert.All(pulses, h => Assert.Equal((7.5f, 7.5f, 0f, 0f), (h.m_damage.GetTotalDamage(), h.m_damage.m_frost, h.m_pushForce, h.m_staggerMultiplier)));
            // There are 3 RimeChill entries, matching the 3 hits it took, and the first lasts 3
            // seconds.
            Assert.Equal(3, inside.m_statusEffects.Count(s => s.name == "BBL_SE_RimeChill"));
            Assert.Equal(3f, inside.m_statusEffects[0].m_ttl);
            // The Troll at z 9 is beyond the ring and takes no hit at all.
            Assert.Empty(outside.m_hits);
            // Tamed, dead and allied characters take only one hit each, so no pulse reaches them.
            Assert.All(new[] { tamed, dead, ally }, c => Assert.Single(c.m_hits));
        }

        [Fact]
        public void DroppedStaff_DropsAsTheStaffsPrefab()
        {
            World.EnterWorld("Midgard");
            GameObject dropped = World.Place(Staff("BBL_BoSilver"), Vector3.zero);
            // The drop prefab is the registered staff itself, not the placed copy.
            Assert.Same(Staff("BBL_BoSilver"), dropped.GetComponent<ItemDrop>().m_itemData.m_dropPrefab);
        }

        [Fact]
        public void LeavingTheWorld_TakesTheStaffsOutAndTheNextWorldGetsTheSamePrefabs()
        {
            World.EnterWorld("Midgard");
            ObjectDB db = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            GameObject[] before = Ids.Select(Staff).ToArray();
            ZNet.instance.Shutdown();
            Assert.Empty(Staffs(db.m_items));
            Assert.DoesNotContain(db.m_recipes, r => r.name.StartsWith("Recipe_BBL_"));
            Assert.Empty(Staffs(scene.m_prefabs));
            Assert.DoesNotContain(scene.m_namedPrefabs.Values, p => p.name.StartsWith("BBL_Bo"));
            // Here != is UnityEngine.Object's operator, which also counts a destroyed object as
            // null. So this checks that Shutdown removed the staffs without destroying them.
            Assert.All(before, s => Assert.True(s != null));

            World.LeaveWorld();
            World.EnterWorld("Ashlands");
            // The next world must publish the very same prefab objects, in Ids order, in both
            // ObjectDB and the spawn table.
            Assert.Equal(before, Ids.Select(Staff));
            Assert.Equal(before, Staffs(ZNetScene.instance.m_prefabs));
        }

        [Fact]
        public void VneiIndex_HoldsTheStaffs()
        {
            World.EnterWorld("Midgard");
            ZNet net = ZNet.instance;
            net.Shutdown();
            net.m_world = new World { m_name = "Midgard" };
            // Shutdown took the staffs out of ObjectDB, and IndexAll reads only
            // ObjectDB.instance.m_items. So the staffs it lists must be back there by the time it
            // reads them, with m_world set again first.
            VNEI.Logic.Indexing.IndexAll();
            Assert.Equal(Ids, VNEI.Logic.Indexing.Indexed.Where(n => n.StartsWith("BBL_Bo")));
        }
    }
}
