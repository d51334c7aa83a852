/*
 * These tests run the plug-in against the stock world. Each case restarts it with a config text,
 * then builds an ObjectDB, a ZNetScene or a whole world, and checks the staffs, recipes and log
 * lines that come out. Warnings are read from Log, which holds the console output. Objects a test
 * makes outside the world are destroyed at its end so they don't reach later tests.
 */
using System.IO;
using System.Linq;
using LongBo.Example;
using UnityEngine;
using static LongBo.Example.StockWorld;
using Xunit;

namespace LongBo.Tests
{
    /// <summary>The rules and branches the jobs rest on.</summary>
    public class RuleTests : PluginTest
    {
        [Fact]
        public void StaffConfig_ScalesDisablesOverridesAndClamps()
        {
            // Three kinds of setting in one config: a global damage multiplier, a staff turned
            // off, and a per-staff override of Iron's blunt damage.
            Restart("[General]\nDamage multiplier = 2\n[BBL_BoStorm]\nEnabled = false\n[BBL_BoIron]\nBlunt = 50\n");
            ObjectDB menu = World.MakeObjectDB();
            // Order matters here: the enabled staffs must appear in the ObjectDB in StaffIds
            // order, with Storm simply left out.
            Assert.Equal(Ids.Where(id => id != "BBL_BoStorm"), Staffs(menu.m_items).Select(s => s.name));
            // The override of 50 comes out as 100, so the multiplier of 2 is applied on top of a
            // per-staff override and not replaced by it.
            Assert.Equal((100f, 20f, 8f), (Shared("BBL_BoIron").m_damages.m_blunt, Shared("BBL_BoIron").m_damages.m_poison, Shared("BBL_BoIron").m_damagesPerLevel.m_blunt));

            // A multiplier of 100 yields 400 in the assert below, so the value is clamped before
            // it is used.
            Restart("[General]\nDamage multiplier = 100\n");
            World.MakeObjectDB();
            Assert.Equal(400f, Shared("BBL_BoIron").m_damages.m_blunt);
        }

        [Fact]
        public void MissingMaterial_IsSkippedWithAWarningAndFilledInLater()
        {
            // Building the ObjectDB without FrozenFuel leaves Rime's recipe with only the two
            // materials that exist.
            ObjectDB menu = World.MakeObjectDB("FrozenFuel");
            Assert.Equal(new[] { "Frostwood", "Gold" }, RecipeOf("BBL_BoRime").m_resources.Select(r => r.m_resItem.name));
            Assert.Contains("Rime Bō is missing material FrozenFuel. That part of the recipe was skipped.", Log.ToString());
            // The menu ObjectDB is destroyed so that entering a world builds a new one and recipes
            // are resolved again.
            UnityEngine.Object.Destroy(menu.gameObject);

            World.EnterWorld("Midgard");
            // The late material is appended after the existing ones rather than put back in its
            // original slot.
            Assert.Equal(new[] { "Frostwood", "Gold", "FrozenFuel" }, RecipeOf("BBL_BoRime").m_resources.Select(r => r.m_resItem.name));
        }

        [Fact]
        public void FlametalNew_IsTakenWhenLoaded()
        {
            // FlametalNew is registered before the ObjectDB is built, so it replaces the second
            // ingredient of the Infernal recipe.
            World.Item("FlametalNew");
            World.MakeObjectDB();
            Assert.Equal("FlametalNew", RecipeOf("BBL_BoInfernal").m_resources[1].m_resItem.name);
        }

        [Fact]
        public void SpawnTable_RefusesAnotherPrefabUnderAStaffsHash()
        {
            World.MakeZNet("Midgard");
            World.MakeObjectDB();
            GameObject go = new GameObject("_ZNetScene");
            // The scene object starts inactive, so ZNetScene's Awake runs only at SetActive(true),
            // after the prefabs and the impostor are in place.
            go.SetActive(false);
            ZNetScene scene = go.AddComponent<ZNetScene>();
            scene.m_prefabs.AddRange(World.Prefabs);
            GameObject impostor = new GameObject("Impostor");
            scene.m_namedPrefabs["BBL_BoWood".GetStableHashCode()] = impostor;
            go.SetActive(true);
            // The impostor keeps Wood's hash and a warning is logged, but the other staffs, such
            // as Bronze, are still registered.
            Assert.Same(impostor, scene.m_namedPrefabs["BBL_BoWood".GetStableHashCode()]);
            Assert.Same(Staff("BBL_BoBronze"), scene.m_namedPrefabs["BBL_BoBronze".GetStableHashCode()]);
            Assert.Contains("Refusing to replace Impostor with BBL_BoWood.", Log.ToString());
            UnityEngine.Object.Destroy(impostor);
        }

        [Fact]
        public void DestroyedStaffPrefab_MakesTheNextPassBuildTheStaffsAnew()
        {
            World.EnterWorld("Midgard");
            GameObject[] before = Ids.Select(Staff).ToArray();
            World.LeaveWorld();
            // Destroying one staff prefab, index 2, between worlds must make every staff get
            // rebuilt, not only the missing one.
            UnityEngine.Object.Destroy(before[2]);
            World.EnterWorld("Ashlands");
            GameObject[] after = Ids.Select(Staff).ToArray();
            Assert.All(after, s => Assert.True(s != null));
            Assert.All(Enumerable.Range(0, Ids.Length), i => Assert.NotSame(before[i], after[i]));
            // The scene's prefab list must hold the rebuilt staffs and none of the destroyed ones.
            Assert.Equal(after, Staffs(ZNetScene.instance.m_prefabs));
        }

        [Fact]
        public void DeadEntries_ArePrunedBeforeTheListsAreRebuilt()
        {
            ObjectDB menu = World.MakeObjectDB();
            GameObject gone = new GameObject("Gone");
            Recipe goneRecipe = ScriptableObject.CreateInstance<Recipe>();
            menu.m_items.Add(gone);
            menu.m_recipes.Add(goneRecipe);
            UnityEngine.Object.Destroy(gone);
            UnityEngine.Object.Destroy(goneRecipe);
            // The entries are destroyed before UpdateRegisters runs; the checks cast to object so
            // that a destroyed entry isn't taken for null by Unity's equality.
            menu.UpdateRegisters();
            Assert.DoesNotContain(menu.m_items, i => (object)i == gone);
            Assert.DoesNotContain(menu.m_recipes, r => (object)r == goneRecipe);
            Assert.Equal(8, Staffs(menu.m_items).Count);
        }

        [Fact]
        public void ConfigMigrations_MoveOldDefaultsForward()
        {
            // These are old default values, and the plug-in moves them forward: 1.47 becomes 4.41
            // and 5 becomes 7.5.
            Restart("[BBL_BoStorm]\nSlam knockback multiplier = 1.47\n[BBL_BoRime]\nFrost pulse damage = 5\n");
            World.MakeObjectDB();
            // The new value is also applied to the item, not only written back to the file.
            Assert.Equal(4.41f, Shared("BBL_BoStorm").m_secondaryAttack.m_forceMultiplier);
            string config = File.ReadAllText(ConfigPath);
            Assert.Contains("Slam knockback multiplier = 4.41", config);
            Assert.Contains("Frost pulse damage = 7.5", config);
        }

        [Fact]
        public void SlamDisabled_KeepsTheAtgeirSpin()
        {
            Restart("[BBL_BoStorm]\nSlam enabled = false\n");
            World.MakeObjectDB();
            Attack spin = Shared("BBL_BoStorm").m_secondaryAttack;
            // With slam off, Storm keeps the atgeir's horizontal spin, its animation and its
            // stamina cost of 28.
            Assert.Equal((Attack.AttackType.Horizontal, "atgeir_secondary", 28f), (spin.m_attackType, spin.m_attackAnimation, spin.m_attackStamina));
            // Rime's Area secondary is unchanged, so the slam setting applies only to the staff it
            // is set on.
            Assert.Equal(Attack.AttackType.Area, Shared("BBL_BoRime").m_secondaryAttack.m_attackType);
        }

        [Fact]
        public void BurningOnHitOff_LeavesThePlainBurn()
        {
            Restart("[BBL_BoInfernal]\nBurning on hit = false\n");
            World.EnterWorld("Midgard");
            Assert.Null(Shared("BBL_BoInfernal").m_attackStatusEffect);
            Character target = Enemy("Greydwarf", new Vector3(0f, 0f, 2f));
            StockWorld.Strike(World.SpawnLocalPlayer(), Staff("BBL_BoInfernal"), target);
            // The status effect is gone, but the strike still leaves the plain burn of 20.
            Assert.Equal(20f, target.m_burnDamage);
        }

        [Fact]
        public void OtherAtgeir_IsMeasuredAlongItsLongestAxisFromTheHand()
        {
            GameObject bronze = World.Find("AtgeirBronze");
            World.Items.Remove(bronze);
            World.Prefabs.Remove(bronze);
            World.Atgeir("AtgeirIron", "atgeir_iron", new Vector3(-0.05f, 0f, -0.05f), new Vector3(0.05f, 4f, 0.05f), StockWorld.Lit);
            World.MakeObjectDB();
            Assert.Contains("AtgeirBronze was not found. The staffs are built on AtgeirIron instead.", Log.ToString());
            GameObject staff = Staff("BBL_BoIron");
            Bounds placed = staff.GetComponentsInChildren<MeshFilter>(true).Single(f => f.name == "LongBo_Model").sharedMesh.bounds;
            // The model is placed so it starts at the hand (0) and ends at 3.5; the tip transform
            // sits at the same 3.5.
            Assert.Equal(0.0, placed.min.y, 3);
            Assert.Equal(3.5, placed.max.y, 3);
            Assert.Equal(3.5, staff.GetComponentsInChildren<Transform>(true).First(t => t.name == "tip").position.y, 3);
        }

        [Fact]
        public void UnusableModelMaterial_FallsBackToThePlainLook()
        {
            // A material whose shader offers only _Color is not usable, so Iron is shown with the
            // plain look.
            World.Find("AtgeirBronze").GetComponentsInChildren<MeshRenderer>(true)[0].sharedMaterial = new Material(new Shader("Plain", "_Color"));
            World.MakeObjectDB();
            Assert.Contains("The new model for Iron Bō has no usable material. Using the plain look.", Log.ToString());
            Renderer[] shown = Staff("BBL_BoIron").GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).ToArray();
            Assert.NotEmpty(shown);
            Assert.All(shown, r => Assert.Equal("LongBo_Plain", r.transform.parent.name));
        }

        [Fact]
        public void EachForgeTrigger_PointsTheGroupAtTheStation()
        {
            World.EnterWorld("Midgard");
            Player player = World.SpawnLocalPlayer();
            GameObject asleep = new GameObject("Asleep");
            asleep.SetActive(false);
            // Stations are put under an inactive parent so their own Awake doesn't run; only the
            // player call can point Rime's group at the black forge.
            CraftingStation black = UnityEngine.Object.Instantiate(World.Find("Forgeshogun_black"), asleep.transform).GetComponent<CraftingStation>();
            player.SetCraftingStation(black);
            Assert.Same(black, RecipeOf("BBL_BoRime").m_craftingStation);

            CraftingStation stone = UnityEngine.Object.Instantiate(World.Find("Forgeshogun_stone"), asleep.transform).GetComponent<CraftingStation>();
            player.m_currentStation = stone;
            // A crafting-panel update with stone as the current station repoints Wood's group.
            asleep.AddComponent<InventoryGui>().UpdateCraftingPanel();
            Assert.Same(stone, RecipeOf("BBL_BoWood").m_craftingStation);

            GameObject table = new GameObject("ShogunTable");
            table.SetActive(false);
            CraftingStation named = table.AddComponent<CraftingStation>();
            named.m_name = "$piece_forgeshogun_black";
            // Activating a station named like the black forge triggers its Awake, which takes over
            // Rime's group while Wood stays on stone.
            table.SetActive(true);
            Assert.Same(named, RecipeOf("BBL_BoRime").m_craftingStation);
            Assert.Same(stone, RecipeOf("BBL_BoWood").m_craftingStation);
            UnityEngine.Object.Destroy(asleep);
            UnityEngine.Object.Destroy(table);
        }
    }
}
