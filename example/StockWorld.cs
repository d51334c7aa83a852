// The host's part: a small stock world of the game, written as data, on which the example and the
// tests start the plug-in. The stock prefabs are loaded assets (GameObject.CreateAsset); the
// databases, the network object and the characters are live objects in the scene.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace LongBo.Example
{
    public class StockWorld
    {
        /// <summary>The staffs' ids, in the plug-in's order.</summary>
        public static readonly string[] StaffIds =
            { "BBL_BoWood", "BBL_BoBronze", "BBL_BoIron", "BBL_BoSilver", "BBL_BoBlackmetal", "BBL_BoStorm", "BBL_BoInfernal", "BBL_BoRime" };

        /// <summary>Every recipe material of the staffs; Flametal stands where FlametalNew is not there.</summary>
        public static readonly string[] Materials =
        {
            "Wood", "Resin", "LeatherScraps", "FineWood", "Bronze", "RoundLog", "Iron", "DeerHide", "Silver", "WolfFang",
            "BlackMetal", "LinenThread", "YggdrasilWood", "Carapace", "Eitr", "Blackwood", "Flametal", "CharredBone",
            "Frostwood", "Gold", "FrozenFuel"
        };

        /// <summary>Station prefabs and their display names.</summary>
        private static readonly string[][] Stations =
        {
            new[] { "piece_workbench", "$piece_workbench" }, new[] { "forge", "$piece_forge" },
            new[] { "blackforge", "$piece_blackforge" }, new[] { "Forgeshogun_stone", "$piece_forgeshogun_stone" },
            new[] { "Forgeshogun_black", "$piece_forgeshogun_black" }
        };

        /// <summary>Shogun items, each made at a Shogun forge.</summary>
        private static readonly string[][] ShogunRecipes =
        {
            new[] { "SER_Katana", "Forgeshogun_stone" }, new[] { "SER_Naginata", "Forgeshogun_black" }
        };

        /// <summary>Stock effects: the start delays of their particle systems, and their parts.</summary>
        private static readonly (string Name, float[] Delays, Type[] Parts)[] Effects =
        {
            ("fx_eikthyr_stomp", new[] { 0.4f, 0.6f }, new[] { typeof(ZSFX), typeof(LightFlicker), typeof(Collider), typeof(Aoe) }),
            ("fx_fireskeleton_nova", new[] { 0.3f }, new[] { typeof(ZNetView), typeof(ZSFX), typeof(Aoe), typeof(SpawnAbility) }),
            ("fx_fenring_icenova", new[] { 0.5f, 0.8f }, new[] { typeof(ZSFX), typeof(LightFlicker), typeof(Projectile), typeof(Destructible) }),
            ("sfx_weapons_lightning_impact", new float[0], new[] { typeof(ZSFX) }),
            ("sfx_imp_fireball_explode", new float[0], new[] { typeof(ZSFX) }),
            ("vfx_sledge_hit", new[] { 0.1f }, new Type[0])
        };

        /// <summary>The painted look's shader: it declares _MainTex.</summary>
        public static readonly Shader Lit = new Shader("Custom/Lit", "_MainTex", "_Color", "_BumpMap", "_MetallicGlossMap",
            "_EmissionMap", "_EmissionColor", "_Metallic", "_Glossiness", "_GlossMapScale");

        public readonly List<GameObject> Items = new List<GameObject>();
        /// <summary>ZNetScene's prefabs: the items, the stations and the effects.</summary>
        public readonly List<GameObject> Prefabs = new List<GameObject>();
        public readonly List<Recipe> Recipes = new List<Recipe>();
        public readonly List<StatusEffect> Statuses = new List<StatusEffect>();
        private readonly List<UnityEngine.Object> made = new List<UnityEngine.Object>();

        public StockWorld()
        {
            Atgeir("AtgeirBronze", "atgier", new Vector3(-0.0548f, -0.0548f, -2.54f), new Vector3(0.0548f, 0.0548f, 1.774f), Lit);
            Attack slam = Item("SledgeIron").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
            slam.m_attackType = Attack.AttackType.Area;
            slam.m_attackAnimation = "swing_sledge";
            slam.m_attackRayWidth = 2f;
            foreach (string name in Materials) Item(name);
            foreach (string[] s in Stations)
            {
                GameObject go = Asset(s[0]);
                go.AddComponent<CraftingStation>().m_name = s[1];
                Prefabs.Add(go);
            }
            foreach ((string Name, float[] Delays, Type[] Parts) fx in Effects)
            {
                GameObject go = Asset(fx.Name);
                foreach (Type part in fx.Parts) go.AddComponent(part);
                for (int i = 0; i < fx.Delays.Length; i++)
                {
                    GameObject ps = Child(go, "particles" + i);
                    ParticleSystem.MainModule main = ps.AddComponent<ParticleSystem>().main;
                    main.startDelay = fx.Delays[i];
                }
                ZSFX sfx = go.GetComponent<ZSFX>();
                if (sfx != null && fx.Delays.Length > 0)
                {
                    sfx.m_minDelay = fx.Delays[0];
                    sfx.m_maxDelay = fx.Delays[fx.Delays.Length - 1];
                }
                Prefabs.Add(go);
            }
            slam.m_triggerEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Find("vfx_sledge_hit") } };
            foreach (string[] r in ShogunRecipes)
            {
                Recipe recipe = Track(ScriptableObject.CreateInstance<Recipe>());
                recipe.name = "Recipe_" + r[0];
                recipe.m_item = Item(r[0]).GetComponent<ItemDrop>();
                recipe.m_craftingStation = Find(r[1]).GetComponent<CraftingStation>();
                recipe.m_resources = new[] { new Piece.Requirement { m_resItem = Find("Iron").GetComponent<ItemDrop>(), m_amount = 10 } };
                Recipes.Add(recipe);
            }
            foreach (string name in new[] { "Burning", "Frost" })
            {
                StatusEffect se = Track(ScriptableObject.CreateInstance<StatusEffect>());
                se.name = name;
                se.m_name = "$se_" + name.ToLower() + "_name";
                se.m_tooltip = "$se_" + name.ToLower() + "_tooltip";
                se.m_ttl = 5f;
                Statuses.Add(se);
            }
        }

        /// <summary>An atgeir: an attach group holding the blade mesh (min to max) and the swing trail.</summary>
        public GameObject Atgeir(string name, string meshName, Vector3 min, Vector3 max, Shader shader)
        {
            GameObject root = Item(name);
            ItemDrop.ItemData.SharedData shared = root.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_damages = new HitData.DamageTypes { m_slash = 35f, m_pierce = 30f };
            shared.m_secondaryAttack.m_attackAnimation = "atgeir_secondary";
            shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f) };
            GameObject attach = Child(root, "attach");
            Mesh mesh = Track(new Mesh());
            mesh.name = meshName;
            mesh.vertices = new[] { min, max };
            GameObject blade = Child(attach, "blade");
            blade.AddComponent<MeshFilter>().sharedMesh = mesh;
            blade.AddComponent<MeshRenderer>().sharedMaterial = Track(new Material(shader));
            GameObject trail = Child(attach, "trail");
            Child(trail, "base");
            Child(trail, "tip");
            return root;
        }

        public GameObject Item(string name)
        {
            GameObject go = Asset(name);
            go.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name.ToLower();
            Items.Add(go);
            Prefabs.Add(go);
            return go;
        }

        public GameObject Find(string name)
        {
            return Prefabs.Find(p => p.name == name);
        }

        private GameObject Asset(string name)
        {
            return Track(GameObject.CreateAsset(name));
        }

        private static GameObject Child(GameObject parent, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        private T Track<T>(T obj) where T : UnityEngine.Object
        {
            made.Add(obj);
            return obj;
        }

        // ---------- the live world ----------

        /// <summary>The item database, filled before it wakes, as the game's prefab is; the items named in notLoaded are left out.</summary>
        public ObjectDB MakeObjectDB(params string[] notLoaded)
        {
            GameObject go = Live("_ObjectDB");
            go.SetActive(false);
            ObjectDB db = go.AddComponent<ObjectDB>();
            db.m_items.AddRange(Items.Where(i => !notLoaded.Contains(i.name)));
            db.m_recipes.AddRange(Recipes);
            db.m_StatusEffects.AddRange(Statuses);
            go.SetActive(true);
            return db;
        }

        public ZNetScene MakeZNetScene()
        {
            GameObject go = Live("_ZNetScene");
            go.SetActive(false);
            ZNetScene scene = go.AddComponent<ZNetScene>();
            scene.m_prefabs.AddRange(Prefabs);
            go.SetActive(true);
            return scene;
        }

        public ZNet MakeZNet(string world)
        {
            GameObject go = Live("_ZNet");
            go.SetActive(false);
            ZNet net = go.AddComponent<ZNet>();
            net.m_world = new World { m_name = world };
            go.SetActive(true);
            return net;
        }

        /// <summary>A world loads: the network object with its world, the item database, the spawn table.</summary>
        public void EnterWorld(string world)
        {
            MakeZNet(world);
            MakeObjectDB();
            MakeZNetScene();
        }

        /// <summary>The world closes, and its scene objects go.</summary>
        public void LeaveWorld()
        {
            if (ZNet.instance != null)
            {
                ZNet.instance.Shutdown();
                UnityEngine.Object.Destroy(ZNet.instance.gameObject);
            }
            if (ObjectDB.instance != null) UnityEngine.Object.Destroy(ObjectDB.instance.gameObject);
            if (ZNetScene.instance != null) UnityEngine.Object.Destroy(ZNetScene.instance.gameObject);
        }

        /// <summary>A staff's prefab, found by its id in the live item database.</summary>
        public static GameObject Staff(string id)
        {
            return ObjectDB.instance.GetItemPrefab(id);
        }

        public static List<GameObject> Staffs(IEnumerable<GameObject> list)
        {
            return list.Where(go => go.name.StartsWith("BBL_Bo")).ToList();
        }

        /// <summary>A sturdy enemy of the player.</summary>
        public Character Enemy(string name, Vector3 at)
        {
            Character c = Spawn<Character>(name, at, Character.Faction.ForestMonsters);
            c.m_health = 1000f;
            return c;
        }

        public T Spawn<T>(string name, Vector3 at, Character.Faction faction) where T : Character
        {
            T c = Live(name).AddComponent<T>();
            c.transform.position = at;
            c.m_faction = faction;
            return c;
        }

        public Player SpawnLocalPlayer()
        {
            Player.m_localPlayer = Spawn<Player>("Player", Vector3.zero, Character.Faction.Players);
            return Player.m_localPlayer;
        }

        /// <summary>A live copy of a prefab, placed in the world.</summary>
        public GameObject Place(GameObject prefab, Vector3 at)
        {
            GameObject go = Track(UnityEngine.Object.Instantiate(prefab));
            go.transform.position = at;
            return go;
        }

        private GameObject Live(string name)
        {
            return Track(new GameObject(name));
        }

        /// <summary>Leaves the world and destroys everything this world made.</summary>
        public void Dispose()
        {
            LeaveWorld();
            foreach (UnityEngine.Object o in made) UnityEngine.Object.Destroy(o);
            Player.m_localPlayer = null;
        }

        // ---------- the loader and the game's events ----------

        /// <summary>
        /// Loads the plug-in as the mod loader does: the game's assembly and the other plug-in are
        /// loaded, then each class that carries [BepInPlugin] is added to the manager object.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(GameObject manager)
        {
            Assembly.Load("Game");
            Assembly.Load("VNEI");
            foreach (Type t in Assembly.Load("LongBo").GetTypes())
                if (t.GetCustomAttribute<BepInPlugin>() != null) return (BaseUnityPlugin)manager.AddComponent(t);
            return null;
        }

        /// <summary>A melee hit with the weapon, as the game deals it.</summary>
        public static void Strike(Character attacker, GameObject weapon, Character target)
        {
            ItemDrop.ItemData.SharedData shared = weapon.GetComponent<ItemDrop>().m_itemData.m_shared;
            HitData hit = new HitData
            {
                m_damage = shared.m_damages,
                m_point = target.GetCenterPoint(),
                m_dir = attacker.transform.forward,
                m_pushForce = shared.m_attackForce,
                m_statusEffectHash = shared.m_attackStatusEffect == null ? 0 : shared.m_attackStatusEffect.NameHash()
            };
            hit.SetAttacker(attacker);
            target.Damage(hit);
        }

        /// <summary>The weapon's secondary attack, started and landed as the game does for an area attack.</summary>
        public static void Secondary(Character attacker, GameObject weapon)
        {
            ItemDrop.ItemData item = weapon.GetComponent<ItemDrop>().m_itemData;
            Attack attack = item.m_shared.m_secondaryAttack.Clone();
            attack.m_character = attacker;
            attack.m_weapon = item;
            attack.DoAreaAttack();
        }
    }
}
