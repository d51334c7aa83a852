/*
 * Builds eight staff items at runtime by cloning a stock atgeir prefab under an inactive holder,
 * rewriting its shared item data, secondary attack, hit status and visuals, and creating a
 * matching Recipe for each. Harmony patches on ObjectDB, ZNet and ZNetScene drive a publish pass
 * that puts the clones and recipes into the item lists, binds crafting stations and adds the
 * prefabs to the spawn tables, and a shutdown patch takes them out again. The game is reached
 * through reflection over type, field and method names, so a missing member usually turns a step
 * into a no-op or a logged warning. Static flags and the bound ObjectDB and ZNetScene instances
 * record what has been filled, so repeated callbacks only redo work when those instances change.
 * Further patches scale the burn after an Infernal hit, send later frost pulses after a Rime slam,
 * and point recipes at the forge the player is using.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.IO;

namespace LongBo
{
    // Long Bō: eight long staffs for Shogun Crafting Eras.
    //
    // Each staff is a clone of a vanilla atgeir (AtgeirBronze first), with its own
    // damage, durability, recipe, icon and look written onto the clone's shared item
    // data. The staffs are published into ObjectDB's item and recipe lists, into the
    // ZNetScene spawn list, and bound to the Shogun forges where those are found.
    [BepInPlugin(Guid, "Long Bō", "2.0.0")]
    [BepInDependency("Azatoth.ShogunEras", BepInDependency.DependencyFlags.SoftDependency)]
    public class LongBoPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves both as the plugin id and as the Harmony instance id, so every patch applied in
        /// Awake is registered under this one id.
        /// </summary>
        public const string Guid = "dev.longbo.polearms";

        // The atgeir the staffs are built on, in order of preference.
        private static readonly string[] BaseNames = { "AtgeirBronze", "AtgeirIron", "AtgeirBlackmetal" };

        // The bronze atgeir's shaft ends on its mesh's Z axis.
        private const float AtgeirButtZ = 1.774f;
        /// <summary>
        /// With the bronze mesh the butt is at Z 1.774 and the top at Z -2 in the blade renderer's
        /// own space, a shaft 3.774 long before it is carried into the hand group's space.
        /// </summary>
        private const float AtgeirTopZ = -2f;

        // The share of a mesh's length taken as the shaft on other atgeirs.
        private const float ShaftShare = 0.8750f;

        /// <summary>
        /// Every reflective field and method lookup in this class uses these flags, so private
        /// instance members of the game's types are found as well as public ones; static members
        /// are not covered by them.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static BepInEx.Logging.ManualLogSource Log;
        private static ConfigFile Cfg;
        private static ConfigEntry<float> DamageMultiplier;
        private static LongBoPlugin PluginInstance;

        /// <summary>
        /// Set the first time Awake runs, so the Harmony patches are applied once even if Awake
        /// runs again.
        /// </summary>
        private static bool Patched;
        /// <summary>
        /// ItemsReady and WorldReady split Publish into two halves: the item and recipe lists, and
        /// station binding plus spawn registration. Each is cleared when the ObjectDB or ZNetScene
        /// it was done for is replaced by a new instance.
        /// </summary>
        private static bool ItemsReady;
        private static bool WorldReady;
        /// <summary>
        /// Keeps the dump of the item list in NoteItemList to a single run per session.
        /// </summary>
        private static bool LoggedItemList;
        private static bool WarnedWait;
        private static bool WarnedStations;
        private static bool WarnedNoBase;
        /// <summary>
        /// True while RefreshItemHashes invokes the database's own register update. That update is
        /// itself patched, so AfterItemList checks this flag and returns at once instead of
        /// re-entering the publish pass.
        /// </summary>
        private static bool InRegisters;
        /// <summary>
        /// True once EnsureItems has produced at least one staff; EnsureItems then tries to re-list
        /// the existing staffs before building anything, and ForgetItems clears it before a
        /// rebuild.
        /// </summary>
        private static bool ItemsMade;
        private static bool NotedShogunBo;
        /// <summary>
        /// Inactive holder created on the first clone and kept across scene loads; every staff and
        /// every slam nova is instantiated under it.
        /// </summary>
        private static GameObject PrefabRoot;
        /// <summary>
        /// One entry per staff actually built, holding its prefab, recipe and definition, in the
        /// order of Defs with staffs disabled in the config left out.
        /// </summary>
        private static readonly List<Made> MadeItems = new List<Made>();
        /// <summary>
        /// Staff prefab by id; AfterItemDropAwake reads it to give spawned copies their drop
        /// prefab, and RefreshItemHashes writes these into the hash index.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        private static object TargetDb;      // the ObjectDB being filled right now
        /// <summary>
        /// Claimed holds the last forge name and staff count traced, and ClaimedStationRef the
        /// station component adopted last, so AdoptStation returns early for the station it has
        /// just handled.
        /// </summary>
        private static string Claimed;
        private static object ClaimedStationRef;
        /// <summary>
        /// The station components LearnFromShogun found for the clan and dragon groups;
        /// BindStations and MatchLearned use them.
        /// </summary>
        private static Component ClanKnown;
        private static Component DragonKnown;
        private static bool LearnedOnce;
        /// <summary>
        /// Diagnostic lines NoteStation has already traced, so each distinct station line is traced
        /// once.
        /// </summary>
        private static readonly HashSet<string> SeenStations = new HashSet<string>();
        private static object BoundDb;       // the ObjectDB we have published into
        private static object BoundScene;
        private static bool Announced;
        /// <summary>
        /// The game's stable string hash method, looked up once; HashLooked records that the lookup
        /// ran, so a failed lookup is cached as null and not repeated.
        /// </summary>
        private static MethodInfo HashMethodInfo;
        private static bool HashLooked;
        private static bool WarnedStatus;    // a hit status effect was not there when asked
        /// <summary>
        /// Cached result of resolving the ItemDrop type by name.
        /// </summary>
        private static Type ItemDropType;
        /// <summary>
        /// Id of the staff Dress is building; EndCap reads it to choose and seed that staff's wear
        /// texture.
        /// </summary>
        private static string WearFor;                                 // the staff being dressed
        /// <summary>
        /// Generated wear textures keyed by id and salt, so each cap pattern is built once per
        /// session.
        /// </summary>
        private static readonly Dictionary<string, object> WearCache = new Dictionary<string, object>();

        /// <summary>
        /// Per staff: quality 1 blunt and pierce with the amount added per quality step, durability
        /// and its per-step gain, block, knockback and weight. Extra names an elemental damage that
        /// ExtraField maps to a damage field, Group picks the forge family, MinLevel is the station
        /// level used when the preferred station is found, and each Req is a material with its
        /// amount and per-level amount. Per the config descriptions, Iron Bō at quality 3 with
        /// multiplier 1 has blunt 40 + 2 × 4 = 48 and poison 10 + 2 × 2 = 14.
        /// </summary>
        private static readonly BoDef[] Defs = new BoDef[]
        {
            new BoDef
            {
                // The id is also the clone's prefab name, its config section, the recipe name
                // after Recipe_, and part of the embedded icon and model resource names; Dress,
                // Look, WearTexture and GlossFor switch on these exact strings.
                Id = "BBL_BoWood",
                Name = "Traveler's Bō",
                Description = "A long staff of plain wood. Someone walked a long road with it.",
                Group = "wood", MinLevel = 1,
                Blunt = 18f, BluntPer = 3f, Pierce = 13f, PiercePer = 2f,
                Stamina = 9f, Durability = 170f, DurabilityPer = 40f, Block = 12f,
                Knockback = 30f, Weight = 2.2f,
                UseTint = false,
                Extra = "", ExtraAmt = 0f, ExtraPer = 0f,
                Reqs = new[] { new Req("Wood", 20, 10), new Req("Resin", 5, 0), new Req("LeatherScraps", 4, 0) }
            },
            new BoDef
            {
                Id = "BBL_BoBronze",
                Name = "Bronze Bō",
                Description = "Bronze caps the wood, and a thin ring sits back from the tip. The first metal a clan will trust.",
                Group = "clan", MinLevel = 2,
                Blunt = 28f, BluntPer = 3f, Pierce = 12f, PiercePer = 1.5f,
                Stamina = 12f, Durability = 220f, DurabilityPer = 50f, Block = 16f,
                Knockback = 35f, Weight = 2.5f,
                UseTint = true, Tint = new Color(0.72f, 0.48f, 0.22f),
                Extra = "", ExtraAmt = 0f, ExtraPer = 0f,
                Reqs = new[] { new Req("FineWood", 8, 0), new Req("Bronze", 10, 5), new Req("LeatherScraps", 2, 0) }
            },
            new BoDef
            {
                Id = "BBL_BoIron",
                Name = "Iron Bō",
                Description = "Iron on the ends, and a cord the swamp has stained. The poison in it deepens as the staff is raised.",
                Group = "clan", MinLevel = 3,
                Blunt = 40f, BluntPer = 4f, Pierce = 15f, PiercePer = 1.5f,
                Stamina = 12f, Durability = 250f, DurabilityPer = 50f, Block = 28f,
                Knockback = 40f, Weight = 2.6f,
                UseTint = true, Tint = new Color(0.42f, 0.44f, 0.46f),
                Extra = "Poison", ExtraAmt = 10f, ExtraPer = 2f,
                Reqs = new[] { new Req("RoundLog", 8, 0), new Req("Iron", 16, 8), new Req("DeerHide", 2, 0) }
            },
            new BoDef
            {
                Id = "BBL_BoSilver",
                Name = "Silver Bō",
                Description = "A thread of silver set into the bare wood. Spirits know it, and it bites harder when the staff is raised.",
                Group = "clan", MinLevel = 4,
                Blunt = 45f, BluntPer = 3f, Pierce = 15f, PiercePer = 2f,
                Stamina = 12f, Durability = 300f, DurabilityPer = 50f, Block = 36f,
                Knockback = 45f, Weight = 2.5f,
                UseTint = true, Tint = new Color(0.78f, 0.80f, 0.84f),
                Extra = "Spirit", ExtraAmt = 15f, ExtraPer = 2f,
                Reqs = new[] { new Req("RoundLog", 6, 0), new Req("Silver", 12, 6), new Req("WolfFang", 2, 0) }
            },
            new BoDef
            {
                Id = "BBL_BoBlackmetal",
                Name = "Blackmetal Bō",
                Description = "Dark metal on the ends. The light, such as it is, stays in the cord.",
                Group = "clan", MinLevel = 4,
                Blunt = 65f, BluntPer = 5f, Pierce = 25f, PiercePer = 2f,
                Stamina = 13f, Durability = 350f, DurabilityPer = 50f, Block = 48f,
                Knockback = 50f, Weight = 2.4f,
                UseTint = true, Tint = new Color(0.28f, 0.24f, 0.32f),
                Extra = "", ExtraAmt = 0f, ExtraPer = 0f,
                Reqs = new[] { new Req("FineWood", 8, 0), new Req("BlackMetal", 16, 8), new Req("LinenThread", 2, 0) }
            },
            new BoDef
            {
                Id = "BBL_BoStorm",
                Name = "Storm Bō",
                Description = "Pale wood of Yggdrasil. The wind on a blow sweeps a foe off their feet.",
                Group = "dragon", MinLevel = 1,
                Blunt = 75f, BluntPer = 4f, Pierce = 30f, PiercePer = 2f,
                Stamina = 14f, Durability = 400f, DurabilityPer = 50f, Block = 58f,
                Knockback = 75f, Weight = 2.4f,
                UseTint = true, Tint = new Color(0.28f, 0.55f, 0.50f),
                Extra = "Lightning", ExtraAmt = 20f, ExtraPer = 2f,
                Reqs = new[] { new Req("YggdrasilWood", 8, 0), new Req("Carapace", 12, 6), new Req("Eitr", 4, 0) }
            },
            new BoDef
            {
                Id = "BBL_BoInfernal",
                Name = "Infernal Bō",
                Description = "Charred wood and copper caps. The cord still holds the fire.",
                Group = "dragon", MinLevel = 1,
                Blunt = 90f, BluntPer = 5f, Pierce = 35f, PiercePer = 2f,
                Stamina = 15f, Durability = 500f, DurabilityPer = 50f, Block = 70f,
                Knockback = 55f, Weight = 2.5f,
                UseTint = true, Tint = new Color(0.75f, 0.32f, 0.14f),
                Extra = "Fire", ExtraAmt = 20f, ExtraPer = 2f,
                Reqs = new[] { new Req("Blackwood", 8, 0), new Req("FlametalNew", 16, 8), new Req("CharredBone", 4, 0) }
            },
            new BoDef
            {
                Id = "BBL_BoRime",
                Name = "Rime Bō",
                Description = "Frozen wood, ice at the tips, and frost that caught on the cord and stayed.",
                Group = "dragon", MinLevel = 1,
                Blunt = 120f, BluntPer = 5f, Pierce = 45f, PiercePer = 2f,
                Stamina = 15f, Durability = 500f, DurabilityPer = 50f, Block = 84f,
                Knockback = 60f, Weight = 2.5f,
                UseTint = true, Tint = new Color(0.62f, 0.74f, 0.80f),
                Extra = "Frost", ExtraAmt = 20f, ExtraPer = 2f,
                Reqs = new[] { new Req("Frostwood", 10, 0), new Req("Gold", 16, 8), new Req("FrozenFuel", 2, 0) }
            }
        };

        /// <summary>
        /// The atgeir underneath the staff: the first of BaseNames that exists
        /// and carries an ItemDrop.
        /// </summary>
        private static GameObject FindBase(out string used)
        {
            // Goes through BaseNames in order and stops at the first name that resolves to a
            // prefab carrying ItemDrop; the chosen name comes back through used so EnsureItems can
            // warn when it is not the bronze one.
            foreach (string name in BaseNames)
            {
                GameObject go = FindPrefab(name);
                // The object casts compare plain references and bypass Unity's overloaded null
                // test. When the ItemDrop type cannot be resolved, ItemDropTypeOrTransform returns
                // Transform, which every GameObject has, so the component test then passes for any
                // found prefab.
                if ((object)go != null && (object)go.GetComponent(ItemDropTypeOrTransform()) != null) { used = name; return go; }
            }
            used = null;
            return null;
        }

        /// <summary>
        /// Resolves ItemDrop by name and caches it; until the type resolves, every call tries again
        /// and falls back to Transform.
        /// </summary>
        private static Type ItemDropTypeOrTransform()
        {
            if (ItemDropType == null) ItemDropType = AccessTools.TypeByName("ItemDrop");
            return ItemDropType ?? typeof(Transform);
        }

        /// <summary>
        /// The child called "attach", or failing that the first child that
        /// carries a usable mesh.
        /// </summary>
        private static Transform HandGroup(GameObject clone)
        {
            // Looks for a direct child named attach first, otherwise the first direct child whose
            // subtree holds a renderer that MainRenderer accepts. Null means no usable hand group,
            // and MeasureShaft then returns null.
            Transform top = clone.transform;
            Transform attach = top.Find("attach");
            if (attach != null) return attach;
            for (int i = 0; i < top.childCount; i++)
            {
                Transform child = top.GetChild(i);
                if (MainRenderer(clone, child) != null) return child;
            }
            return null;
        }

        /// <summary>
        /// The staff's two ends, in the hand group's local space. On the bronze
        /// atgeir the known shaft ends are used; on others the mesh's longest
        /// axis is taken, from the end nearest the group's origin.
        /// </summary>
        private static ShaftFit MeasureShaft(GameObject clone)
        {
            // Both ends are computed in the blade renderer's own space and carried into the hand
            // group's space, so Butt, Top, Length and Axis of the ShaftFit all live in that group
            // space.
            Transform group = HandGroup(clone);
            if (group == null) return null;
            Renderer blade = MainRenderer(clone, group);
            Mesh mesh = blade == null ? null : MeshOf(blade);
            if (mesh == null) return null;

            Transform gt = blade.transform;
            Bounds lb = mesh.bounds;
            // The bronze mesh is recognised by a name starting with atgier and half-extents within
            // 0.05 of 2.157 on Z and within 0.01 of 0.0548 on X; only then are the fixed Z ends
            // used.
            bool bronze = mesh.name != null
                && mesh.name.StartsWith("atgier", System.StringComparison.OrdinalIgnoreCase)
                && Math.Abs(lb.extents.z - 2.157f) < 0.05f
                && Math.Abs(lb.extents.x - 0.0548f) < 0.01f;

            Vector3 buttL, topL;
            int axis;
            if (bronze)
            {
                buttL = new Vector3(0f, 0f, AtgeirButtZ);
                topL = new Vector3(0f, 0f, AtgeirTopZ);
            }
            else
            {
                // ItemLength picks the mesh axis that is longest after scaling relative to the
                // hand group; -1 means no mesh and the measurement is abandoned.
                ItemLength(blade, group, out axis);
                if (axis < 0) return null;
                // The group origin, seen from the renderer's space, stands for the hand; whichever
                // end of the long axis is nearer to it is taken as the butt, ties going to the low
                // end.
                Vector3 hand = gt.InverseTransformPoint(group.position);
                float lo = lb.min[axis], hi = lb.max[axis];
                bool buttLow = Math.Abs(hand[axis] - lo) <= Math.Abs(hi - hand[axis]);
                buttL = lb.center;
                // Worked case: bounds running 0 to 4 on the long axis with the hand nearer 0 put
                // the butt at 0 and the top at 0 + 4 × 0.875 = 3.5, so the last eighth of the mesh
                // past the top is left out of the shaft.
                buttL[axis] = buttLow ? lo : hi;
                topL = buttL;
                topL[axis] = buttL[axis] + (buttLow ? 1f : -1f) * (hi - lo) * ShaftShare;
            }

            ShaftFit fit = new ShaftFit
            {
                Group = group, Blade = blade,
                Butt = group.InverseTransformPoint(gt.TransformPoint(buttL)),
                Top = group.InverseTransformPoint(gt.TransformPoint(topL)),
                Known = bronze
            };
            // A shaft shorter than 0.8 or longer than 6 in group space is refused, and MakeOne
            // then keeps the atgeir's look. The bronze case measures 3.774 only when the renderer
            // has no extra scale or rotation relative to the group.
            if (fit.Length < 0.8f || fit.Length > 6f) return null;
            return fit;
        }

        private static void HideOriginal(GameObject clone)
        {
            // Switches off every mesh and skinned renderer under the clone, including inactive
            // ones, and disables LOD groups too; the objects stay in place, so the hand group and
            // trail points remain available.
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
            {
                if (r is MeshRenderer || r is SkinnedMeshRenderer) r.enabled = false;
            }
            foreach (LODGroup lod in clone.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
        }

        /// <summary>
        /// Moves the weapon trail's base and tip points onto the staff.
        /// </summary>
        private static void FitTrail(GameObject clone, ShaftFit fit)
        {
            // Every child named trail with base and tip children is moved: the tip to the staff's
            // top and the base 70% of the way from butt to top, so the swing trail covers the
            // upper part of the shaft. Example: on a 3.774 shaft the base sits about 2.64 from the
            // butt.
            foreach (Transform t in clone.GetComponentsInChildren<Transform>(true))
            {
                if (t.name != "trail") continue;
                Transform baseT = t.Find("base");
                Transform tip = t.Find("tip");
                if (baseT == null || tip == null) continue;
                baseT.position = fit.Group.TransformPoint(Vector3.Lerp(fit.Butt, fit.Top, 0.7f));
                tip.position = fit.Group.TransformPoint(fit.Top);
            }
        }

        /// <summary>
        /// A copy of the atgeir's material with its textures, detail keywords,
        /// colour, emission and metalness cleared.
        /// </summary>
        private static Material CleanMaterial(Material donor, string name)
        {
            // Returns null when there is no donor or shader. The copy keeps the donor's shader,
            // but every listed texture slot is emptied and the matching keywords are turned off,
            // so none of the atgeir's painted detail shows.
            if (donor == null || donor.shader == null) return null;
            Material mat = new Material(donor);
            mat.name = name;
            string[] texes = { "_MainTex", "_BumpMap", "_MetallicGlossMap", "_SpecGlossMap",
                "_EmissionMap", "_OcclusionMap", "_DetailAlbedoMap", "_DetailNormalMap" };
            foreach (string t in texes)
            {
                if (mat.HasProperty(t)) mat.SetTexture(t, null);
            }
            string[] kws = { "_NORMALMAP", "_METALLICGLOSSMAP", "_SPECGLOSSMAP", "_EMISSION",
                "_DETAIL_MULX2", "_PARALLAXMAP", "_SMOOTHNESS_TEXTURE_ALBEDO_CHANNEL_A" };
            // White colour, black emission and zero metallic leave the caller's colour and finish
            // as the only look; DontUnloadUnusedAsset keeps an unused-asset sweep from unloading
            // the material while prefabs still use it.
            foreach (string k in kws) mat.DisableKeyword(k);
            if (mat.HasProperty("_SmoothnessTextureChannel")) mat.SetFloat("_SmoothnessTextureChannel", 0f);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return mat;
        }

        // ---------- item icons ----------

        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Ids whose icon failed once; LoadIcon returns null for them without reading or logging
        /// again.
        /// </summary>
        private static readonly HashSet<string> IconFailed = new HashSet<string>();

        /// <summary>
        /// The staff's own icon from the plugin's embedded resources, or null
        /// when there is none. A failed icon is reported once.
        /// </summary>
        private static Sprite LoadIcon(string id)
        {
            // A cached sprite is reused; an entry Unity has since destroyed compares equal to null
            // and falls through to a fresh load.
            if (Icons.TryGetValue(id, out Sprite hit) && hit != null) return hit;
            if (IconFailed.Contains(id)) return null;
            try
            {
                byte[] png = ModelResource("LongBo.Icons." + id + ".png");
                if (png == null) { Log.LogWarning("The icon for " + id + " is missing from the plugin."); IconFailed.Add(id); return null; }
                // The 2×2 size is only a placeholder that LoadImage replaces with the PNG's own
                // size. A decode failure or an image under 16 pixels wide is destroyed and the id
                // recorded as failed.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (!ImageConversion.LoadImage(texture, png, false) || texture.width < 16)
                {
                    UnityEngine.Object.Destroy(texture);
                    Log.LogWarning("The icon for " + id + " could not be decoded.");
                    IconFailed.Add(id);
                    return null;
                }
                texture.name = "LongBo_" + id + "_icon";
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // The sprite spans the whole texture, pivots at its centre and uses 100 pixels per
                // unit.
                hit = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                hit.name = id;
                hit.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Icons[id] = hit;
                return hit;
            }
            catch (Exception e)
            {
                Log.LogWarning("The icon for " + id + " failed: " + e.Message);
                IconFailed.Add(id);
                return null;
            }
        }

        /// <summary>
        /// Puts the staff's own icon on the cloned shared item. Without one,
        /// the atgeir's icons are used, so the list is never left empty.
        /// </summary>
        private static void SetIcon(object shared, BoDef def, GameObject source)
        {
            // The icon list is written through reflection on m_icons. An own icon replaces it with
            // a one-element array, provided the field is a Sprite array; otherwise the atgeir's
            // array is put in, and only when that is missing as well is an empty array written in
            // place of a null field.
            FieldInfo f = shared.GetType().GetField("m_icons", Flags);
            if (f == null) return;
            Sprite own = LoadIcon(def.Id);
            if (own != null && f.FieldType == typeof(Sprite[])) { f.SetValue(shared, new[] { own }); return; }
            Log.LogWarning(def.Name + " uses the atgeir's icon.");
            Component srcDrop = source.GetComponent(ItemDropTypeOrTransform());
            // The fallback icons are read from the source atgeir's own item data, reached through
            // its ItemDrop.
            object atgeirShared = Get(Get(srcDrop, "m_itemData"), "m_shared");
            object atgeirIcons = Get(atgeirShared, "m_icons");
            if (atgeirIcons != null)
                f.SetValue(shared, atgeirIcons);
            else if (f.GetValue(shared) == null && f.FieldType.IsArray)
                f.SetValue(shared, Array.CreateInstance(f.FieldType.GetElementType(), 0));
        }

        // ---------- logging ----------

        [System.Diagnostics.Conditional("LONGBO_TRACE")]
        private static void Trace(string message) { Log.LogInfo(message); }

        private void Awake()
        {
            // Logger and Config are kept in statics because every patch callback and helper in
            // this class is static.
            Log = Logger;
            Cfg = Config;
            PluginInstance = this;
            // Bound before any patch is applied, since MakeOne and the pulse code read
            // DamageMultiplier.Value directly whenever they run.
            DamageMultiplier = Config.Bind("General", "Damage multiplier", 1f,
                "Scales blunt, pierce, elemental damage, and every per-level gain. 1 is the atgeir sheet. Use the same value on the server and every client.");
            BindModelConfig(Config);

            // Each patch helper resolves its target by name at this point; a target that cannot be
            // found is skipped, most of them with a log line.
            if (!Patched)
            {
                Patched = true;
                Harmony harmony = new Harmony(Guid);
                PatchObjectList(harmony);
                PatchShutdown(harmony);
                // Both ZNetScene.Awake and ZNet.Awake lead to AfterZNetScene, so a publish pass
                // runs after either wakes; Publish skips work already done for the same instances.
                PatchAwake(harmony, "ZNetScene", "AfterZNetScene");
                PatchAwake(harmony, "ZNet", "AfterZNetScene");
                PatchVnei(harmony);
                PatchCraftingUi(harmony);
                PatchInfernalBurn(harmony);
                PatchRimePulses(harmony);

                // Every spawned staff gets its own prefab as drop prefab.
                Type diType = AccessTools.TypeByName("ItemDrop");
                // ItemDrop.Awake is postfixed at the lowest priority, so AfterItemDropAwake sets
                // the drop prefab after any other postfix on that method.
                MethodInfo awake = diType == null ? null : AccessTools.Method(diType, "Awake");
                if (awake != null)
                    harmony.Patch(awake, postfix: new HarmonyMethod(
                        AccessTools.Method(typeof(LongBoPlugin), "AfterItemDropAwake")) { priority = Priority.Last });
            }
        }

        // ---------- the item list ----------

        private static void PatchObjectList(Harmony harmony)
        {
            // Both CopyOtherDB and UpdateRegisters get the same pair: the first-priority prefix
            // prunes destroyed entries from the lists, and the last-priority postfix adds the
            // staffs once the game's own code has filled them.
            Type dbType = AccessTools.TypeByName("ObjectDB");
            if (dbType == null) return;
            foreach (string name in new[] { "CopyOtherDB", "UpdateRegisters" })
            {
                MethodInfo m = FindMethod(dbType, name);
                if (m == null) continue;
                harmony.Patch(m,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(LongBoPlugin), "BeforeItemList")) { priority = Priority.First },
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(LongBoPlugin), "AfterItemList")) { priority = Priority.Last });
            }
        }

        private static void PatchShutdown(Harmony harmony)
        {
            // Falls back to ZNet.OnDestroy when there is no Shutdown method; with neither,
            // BeforeShutdown is never attached and the staffs are not taken out when a world
            // closes.
            Type znet = AccessTools.TypeByName("ZNet");
            MethodInfo m = FindMethod(znet, "Shutdown");
            if (m == null) m = FindMethod(znet, "OnDestroy");
            if (m == null) { Log.LogError("Could not patch ZNet.Shutdown"); return; }
            harmony.Patch(m, prefix: new HarmonyMethod(AccessTools.Method(typeof(LongBoPlugin), "BeforeShutdown")) { priority = Priority.First });
        }

        public static void BeforeItemList(object __instance)
        {
            // A failure is logged and swallowed, so the game's own list method still runs.
            try { DropDead(__instance); }
            catch (Exception e) { Log.LogError("Long Bō could not clean the item list: " + e.Message); }
        }

        public static void BeforeShutdown()
        {
            // A failure is logged and swallowed, so the game's shutdown still proceeds.
            try { UnhookWorld(); }
            catch (Exception e) { Log.LogError("Long Bō could not leave the world cleanly: " + e.Message); }
        }

        /// <summary>
        /// Takes the staffs and their recipes out of the item lists and the
        /// spawn list when the world closes, so the next world starts clean.
        /// </summary>
        private static void UnhookWorld()
        {
            // Undoes Publish without destroying anything: staffs and recipes leave the ObjectDB
            // lists and the ZNetScene list and hash table, but the prefabs and MadeItems stay, so
            // the menu or a later world can attach them again.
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
            object scene = ZNetScene();
            IList prefabs = scene == null ? null : Get(scene, "m_prefabs") as IList;
            IDictionary named = scene == null ? null : Get(scene, "m_namedPrefabs") as IDictionary;
            foreach (Made made in MadeItems)
            {
                if ((object)made.Prefab == null) continue;
                if (prefabs != null)
                {
                    // Walks backwards so RemoveAt never shifts an entry that has not been checked
                    // yet.
                    for (int i = prefabs.Count - 1; i >= 0; i--)
                        if (prefabs[i] == (object)made.Prefab) prefabs.RemoveAt(i);
                }
                if (named != null)
                {
                    // The hash entry is removed only while it still points at this staff, so a
                    // different prefab stored under the same hash is left in place.
                    object hash = RealHash(made.Prefab.name);
                    if (hash != null && named.Contains(hash) && named[hash] == (object)made.Prefab) named.Remove(hash);
                }
            }
            // Clearing the ready flags and the bound instances makes the next Publish redo both
            // halves.
            ItemsReady = false;
            WorldReady = false;
            BoundDb = null;
            BoundScene = null;
            Announced = false;
        }

        private static void DropDead(object db)
        {
            // A null database is ignored; otherwise dead entries are pruned from both its item and
            // recipe lists.
            if (db == null) return;
            DropDeadList(Get(db, "m_items") as IList);
            DropDeadList(Get(db, "m_recipes") as IList);
        }

        private static void DropDeadList(IList list)
        {
            if (list == null) return;
            // Backwards walk keeps indices valid while entries are removed.
            for (int i = list.Count - 1; i >= 0; i--)
                if (!Alive(list[i])) list.RemoveAt(i);
        }

        private static bool Alive(object obj)
        {
            // An entry counts as alive only when it is a Unity object whose name can be read; a
            // null, a non-Unity object or a name read that throws counts as dead.
            UnityEngine.Object u = obj as UnityEngine.Object;
            if ((object)u == null) return false;
            try { return u.name != null; }
            catch { return false; }
        }

        private static MethodInfo FindMethod(Type type, string name)
        {
            // Returns the first method of that name found with the instance flags; overloads are
            // not told apart and static methods are not searched.
            if (type == null) return null;
            foreach (MethodInfo m in type.GetMethods(Flags))
                if (m.Name == name) return m;
            return null;
        }

        public static void AfterItemList(object __instance)
        {
            // Outside a world it fills the given ObjectDB, or the live one, for the menu; inside a
            // world it runs the full Publish pass. Errors are logged with their stack trace and
            // swallowed.
            if (InRegisters) return;
            try
            {
                if (!Playing()) ShowOnMenu(__instance ?? Db());
                else Publish();
            }
            catch (Exception e) { Log.LogError("Long Bō item list pass failed: " + e); }
        }

        private static object ItemDb()
        {
            // TargetDb is set only while ShowOnMenu runs, which points MakeOne, Listed,
            // MakeRimeChill and RefreshItemHashes at the database being filled rather than
            // ObjectDB.instance.
            return TargetDb ?? Db();
        }

        /// <summary>
        /// Outside a world (main menu, character screen) the staffs are only
        /// put into the item list.
        /// </summary>
        private static void ShowOnMenu(object db)
        {
            // VanillaReady holds the pass back until stock Wood or FineWood can be found, since
            // the atgeir base and the recipe materials are looked up the same way.
            if (db == null || !VanillaReady()) return;
            TargetDb = db;
            try
            {
                // Attaching staffs made earlier is tried first; EnsureItems builds when none exist
                // yet or one of them has been destroyed.
                if (MadeItems.Count == 0 || !AttachExisting(db)) EnsureItems(true);
                ApplyAllHitStatus();
                RefreshItemHashes();
            }
            finally
            {
                // Cleared even when a step throws, so later callers go back to ObjectDB.instance.
                TargetDb = null;
            }
        }

        /// <summary>
        /// Puts the staffs already made into this ObjectDB's lists. False when
        /// any of them is gone and they have to be made again.
        /// </summary>
        private static bool AttachExisting(object db)
        {
            // False for an empty MadeItems or any staff whose prefab is dead, which tells the
            // caller to rebuild. Items already present are not added twice, and a recipe is added
            // only while it is alive and not yet listed.
            if (db == null || MadeItems.Count == 0) return false;
            IList items = Get(db, "m_items") as IList;
            IList recipes = Get(db, "m_recipes") as IList;
            if (items == null) return false;
            foreach (Made made in MadeItems)
            {
                if (made.Def == null || !Alive(made.Prefab)) return false;
                if ((object)FindInList(items, made.Def.Id) == null) items.Add(made.Prefab);
                if (recipes != null && Alive(made.Recipe) && !ListHas(recipes, "Recipe_" + made.Def.Id)) recipes.Add(made.Recipe);
            }
            return true;
        }

        // ---------- the Shogun forges ----------

        private static void PatchCraftingUi(Harmony harmony)
        {
            Type gui = AccessTools.TypeByName("InventoryGui");
            if (gui != null)
            {
                // Only the first of the two method names that exists gets the prefix; the loop
                // then stops, so the prefix is never attached twice.
                foreach (string name in new[] { "UpdateRecipeList", "UpdateCraftingPanel" })
                {
                    MethodInfo m = AccessTools.Method(gui, name);
                    if (m == null) continue;
                    harmony.Patch(m, prefix: new HarmonyMethod(AccessTools.Method(typeof(LongBoPlugin), "BeforeRecipeList")) { priority = Priority.First });
                    break;
                }
            }
            Type player = AccessTools.TypeByName("Player");
            // SetCraftingStation is postfixed so the recipes follow the station the player
            // switches to.
            MethodInfo setStation = player == null ? null : AccessTools.Method(player, "SetCraftingStation");
            if (setStation != null)
                harmony.Patch(setStation, postfix: new HarmonyMethod(AccessTools.Method(typeof(LongBoPlugin), "AfterSetStation")) { priority = Priority.Last });
            else
                Log.LogWarning("Player.SetCraftingStation was not found. The Shogun forges may not list the staffs.");
            Type stationType = AccessTools.TypeByName("CraftingStation");
            // CraftingStation.Start is postfixed, so every station that starts is offered to
            // AdoptStation.
            MethodInfo start = stationType == null ? null : stationType.GetMethod("Start", Flags);
            if (start != null)
                harmony.Patch(start, postfix: new HarmonyMethod(AccessTools.Method(typeof(LongBoPlugin), "AfterCraftingStationStart")) { priority = Priority.Last });
        }

        public static void AfterCraftingStationStart(Component __instance)
        {
            try
            {
                // activeInHierarchy is read through reflection; when it cannot be read the station
                // is adopted anyway, and only a station known to be inactive is skipped.
                if ((object)__instance == null || (object)__instance.gameObject == null) return;
                PropertyInfo active = __instance.gameObject.GetType().GetProperty("activeInHierarchy");
                object value = active == null ? null : active.GetValue(__instance.gameObject, null);
                if (!(value is bool on) || on) AdoptStation(__instance);
            }
            catch (Exception e) { Log.LogError("Long Bō forge claim failed: " + e); }
        }

        public static void BeforeRecipeList()
        {
            try
            {
                // Runs before the recipe list refresh and adopts the local player's current
                // station, so the staffs' recipes already point at it when the list is built.
                Type player = AccessTools.TypeByName("Player");
                object local = player == null ? null : AccessTools.Field(player, "m_localPlayer")?.GetValue(null);
                if (local != null) AdoptStation(Get(local, "m_currentStation"));
            }
            catch (Exception e) { Log.LogError("Long Bō station claim failed: " + e); }
        }

        public static void AfterSetStation(object __0)
        {
            // __0 is the first argument passed to SetCraftingStation, the station being set; a
            // null one ends in AdoptStation's early return.
            try { AdoptStation(__0); }
            catch (Exception e) { Log.LogError("Long Bō station claim failed: " + e); }
        }

        /// <summary>
        /// Points the staffs' recipes at a Shogun forge the player is using:
        /// the dragon staffs at the black forge, the rest at the stone one.
        /// </summary>
        private static void AdoptStation(object station)
        {
            // Adopting needs built staffs, a live component with a game object, and a station
            // other than the one adopted last.
            if (station == null || MadeItems.Count == 0) return;
            Component comp = station as Component;
            if ((object)comp == null || (object)comp.gameObject == null || ClaimedStationRef == (object)comp) return;
            // The forge is recognised from the station's own prefab chain first and from the
            // learned forges' display names second; a station matching neither is only noted.
            string prefab = StationPrefabName(comp.gameObject);
            if (prefab == null) prefab = MatchLearned(station);
            if (prefab == null) { NoteStation(comp, false); return; }
            ClaimedStationRef = comp;
            // Forgeshogun_black takes the dragon staffs; a stone match takes every other group,
            // since the test below only compares Group with dragon.
            bool dragon = prefab == "Forgeshogun_black";
            // The key includes the staff count, so a rebuild with a different number of staffs is
            // traced again. Example key: Forgeshogun_stone:8.
            string key = prefab + ":" + MadeItems.Count;
            if (Claimed != key)
            {
                Claimed = key;
                Trace("Claimed " + key);
            }
            NoteStation(comp, true);
            foreach (Made made in MadeItems)
            {
                // A recipe is moved only when its group belongs to this forge; the others keep the
                // station they already had.
                if ((made.Def.Group == "dragon") != dragon) continue;
                Set(made.Recipe, "m_craftingStation", station);
                Set(made.Recipe, "m_repairStation", station);
            }
            // Teaching runs after the recipes point at the station, so the station name taught
            // matches the recipes about to be listed.
            Teach(station);
        }

        private static string MatchLearned(object station)
        {
            // Compares the station's m_name with the learned forges' m_name values; these are
            // display names, so any station sharing that name counts as that forge.
            LearnFromShogun();
            string name = Convert.ToString(Get(station, "m_name"));
            if (string.IsNullOrEmpty(name)) return null;
            if ((object)ClanKnown != null && name == Convert.ToString(Get(ClanKnown, "m_name"))) return "Forgeshogun_stone";
            if ((object)DragonKnown != null && name == Convert.ToString(Get(DragonKnown, "m_name"))) return "Forgeshogun_black";
            return null;
        }

        /// <summary>
        /// Finds the Shogun forges through the stations Shogun Eras' own
        /// recipes use.
        /// </summary>
        private static void LearnFromShogun()
        {
            // Returns early once a search succeeded and a clan station is known; until then it
            // rescans the recipe list on every call.
            if (LearnedOnce && (object)ClanKnown != null) return;
            IList recipes = Get(Db(), "m_recipes") as IList;
            if (recipes == null) return;
            foreach (object recipe in recipes)
            {
                // The staffs' own recipes start with Recipe_BBL_ and are skipped, so a station
                // this code assigned is never learned back as a forge.
                string name = recipe is UnityEngine.Object u ? u.name : "";
                if (name != null && name.StartsWith("Recipe_BBL_")) continue;
                Component station = Get(recipe, "m_craftingStation") as Component;
                if ((object)station == null || (object)station.gameObject == null) continue;
                Component item = Get(recipe, "m_item") as Component;
                string itemName = (object)item == null || (object)item.gameObject == null ? "" : item.gameObject.name;
                string prefab = StationPrefabName(station.gameObject);
                // Exact forge prefab names win; failing those, the station of the first recipe
                // whose item name starts with SER_ becomes the clan forge.
                if (prefab == "Forgeshogun_black") DragonKnown = station;
                else if (prefab == "Forgeshogun_stone") ClanKnown = station;
                else if (itemName.StartsWith("SER_") && (object)ClanKnown == null) ClanKnown = station;
            }
            // LearnedOnce is set when either forge was found, but the early return above also
            // needs ClanKnown.
            if ((object)ClanKnown != null || (object)DragonKnown != null) LearnedOnce = true;
        }

        /// <summary>
        /// Lets the local player know the station and the staffs' materials,
        /// so the recipes show at once.
        /// </summary>
        private static void Teach(object station)
        {
            // Works through reflection on the local player: the station's m_name goes into
            // m_knownStations and each resolved staff material's m_name into m_knownMaterial.
            // Without a local player nothing is taught, and the station is no longer counted as
            // adopted, so using it later teaches.
            Type player = AccessTools.TypeByName("Player");
            object local = player == null ? null : AccessTools.Field(player, "m_localPlayer")?.GetValue(null);
            if (local == null) { ClaimedStationRef = null; return; }
            Remember(Get(local, "m_knownStations"), Convert.ToString(Get(station, "m_name")));
            foreach (Made made in MadeItems)
            {
                Array reqs = Get(made.Recipe, "m_resources") as Array;
                if (reqs == null) continue;
                foreach (object req in reqs)
                {
                    Component res = Get(req, "m_resItem") as Component;
                    if ((object)res == null) continue;
                    object shared = Get(Get(res, "m_itemData"), "m_shared");
                    Remember(Get(local, "m_knownMaterial"), Convert.ToString(Get(shared, "m_name")));
                }
            }
        }

        private static void Remember(object collection, string value)
        {
            // Uses the collection's own Contains and Add, found by name; an empty value or missing
            // method is ignored, and an existing value is not added twice.
            if (collection == null || string.IsNullOrEmpty(value)) return;
            Type t = collection.GetType();
            MethodInfo contains = t.GetMethod("Contains");
            if (contains != null && contains.Invoke(collection, new object[] { value }) is bool has && has) return;
            MethodInfo add = t.GetMethod("Add");
            if (add != null) add.Invoke(collection, new object[] { value });
        }

        private static void NoteStation(Component station, bool claimed)
        {
            // HashSet.Add returns false for a repeated line, so each distinct combination of
            // result, parent chain and name is traced at most once.
            string line = (claimed ? "claimed " : "ignored ") + StationChain(station.gameObject) + " name=" + Get(station, "m_name")?.ToString();
            if (SeenStations.Add(line)) Trace(line);
        }

        private static string StationChain(GameObject go)
        {
            // Collects up to six names from the station upward, joined with slashes, for the
            // trace.
            List<string> names = new List<string>();
            Transform t = go.transform;
            for (int i = 0; i < 6; i++)
            {
                if ((object)t == null) break;
                names.Add(t.name);
                PropertyInfo parent = t.GetType().GetProperty("parent");
                t = parent == null ? null : parent.GetValue(t, null) as Transform;
            }
            return string.Join(" / ", names.ToArray());
        }

        private static string StationPrefabName(GameObject go)
        {
            // Walks from the station up through its parents; each name loses everything from its
            // first '(' on, so Forgeshogun_stone(Clone) still matches. The first match is
            // returned; null means no forge in the chain.
            Transform t = go.transform;
            while ((object)t != null)
            {
                string name = t.name;
                int cut = name.IndexOf('(');
                if (cut >= 0) name = name.Substring(0, cut);
                if (name == "Forgeshogun_stone" || name == "Forgeshogun_black") return name;
                PropertyInfo parent = t.GetType().GetProperty("parent");
                t = parent == null ? null : parent.GetValue(t, null) as Transform;
            }
            return null;
        }

        // ---------- publishing ----------

        private static void PatchAwake(Harmony harmony, string typeName, string postfix)
        {
            // A missing type or Awake method is logged and nothing is patched; otherwise the named
            // postfix is attached at the lowest priority.
            Type t = AccessTools.TypeByName(typeName);
            MethodInfo awake = t == null ? null : AccessTools.Method(t, "Awake");
            if (awake == null) { Log.LogError("Could not patch " + typeName + ".Awake"); return; }
            MethodInfo after = AccessTools.Method(typeof(LongBoPlugin), postfix);
            harmony.Patch(awake, postfix: new HarmonyMethod(after) { priority = Priority.Last });
        }

        private static void PatchVnei(Harmony harmony)
        {
            // The index type is found by name and namespace without throwing; when it is not
            // loaded, nothing is patched.
            Type indexing = QuietType("Indexing", "VNEI.Logic");
            MethodInfo indexAll = indexing == null ? null : AccessTools.Method(indexing, "IndexAll");
            if (indexAll == null) return;
            MethodInfo before = AccessTools.Method(typeof(LongBoPlugin), "BeforeVneiIndex");
            // The first-priority prefix publishes the staffs before indexing begins, so the
            // indexer finds them in the lists.
            harmony.Patch(indexAll, prefix: new HarmonyMethod(before) { priority = Priority.First });
        }

        public static void BeforeVneiIndex()
        {
            try { Publish(); }
            catch (Exception e) { Log.LogError("Long Bō VNEI pass failed: " + e); }
        }

        private static void Publish()
        {
            // Runs only in a world. The ObjectDB and ZNetScene in use are compared with those last
            // filled; a new instance clears the matching ready flag, while repeated calls on the
            // same instances only complete recipes whose materials loaded since.
            if (!Playing()) return;
            object db = Db();
            object scene = ZNetScene();
            if (db != BoundDb) ItemsReady = false;
            if (scene != BoundScene) WorldReady = false;
            if (ItemsReady && WorldReady) { FillRecipes(); return; }
            if (!ItemsReady)
            {
                // Nothing is built before the item database wakes. VanillaReady is tested again
                // after EnsureItems; FillRecipes then completes recipes whose materials were not
                // loaded when the staffs were first built.
                if (db == null || !VanillaReady()) return;
                EnsureItems(true);
                if (!VanillaReady()) return;
                FillRecipes();
                RefreshItemHashes();
                // ItemsReady holds only when every staff is really in the current item list, so a
                // partial build is tried again on the next call.
                ItemsReady = Listed();
                if (ItemsReady) BoundDb = db;
            }
            // Station binding and spawn registration wait until a stock or forge station prefab
            // can be found.
            if (!WorldReady && StationsReady())
            {
                BindStations();
                RegisterWorldPrefabs();
                WorldReady = true;
                BoundScene = scene;
            }
            // Hit statuses are applied on every pass because the Burning and Frost effects they
            // rely on may appear after the staffs were built.
            ApplyAllHitStatus();
            if (ItemsReady && WorldReady && !Announced)
            {
                Announced = true;
                Log.LogInfo("Registered " + MadeItems.Count + " staffs.");
            }
        }

        public static void AfterZNetScene()
        {
            // Outside a world this postfix does nothing; inside one, errors are logged and
            // swallowed.
            if (!Playing()) return;
            try { Publish(); }
            catch (Exception e) { Log.LogError("Long Bō world pass failed: " + e); }
        }

        private static bool Playing()
        {
            // A world counts as loaded when ZNet.instance exists and either its m_world field is
            // set or a parameterless GetWorldName returns a non-empty name.
            Type znet = AccessTools.TypeByName("ZNet");
            PropertyInfo inst = znet == null ? null : AccessTools.Property(znet, "instance");
            object net = inst == null ? null : inst.GetValue(null, null);
            if (net == null || znet == null) return false;
            if (Get(net, "m_world") != null) return true;
            MethodInfo worldName = znet.GetMethod("GetWorldName", Flags);
            if (worldName != null && worldName.GetParameters().Length == 0)
            {
                string name = worldName.Invoke(net, null) as string;
                if (!string.IsNullOrEmpty(name)) return true;
            }
            return false;
        }

        private static void EnsureItems(bool finalChance)
        {
            // Existing staffs are kept when they are still listed or can be attached to the
            // current database; only otherwise are they destroyed by ForgetItems and built again.
            if (ItemsMade)
            {
                if (Listed() || AttachExisting(ItemDb())) return;
                ForgetItems();
            }
            string used;
            // Without any atgeir nothing is built; the error is logged once, and only when
            // finalChance is true.
            GameObject source = FindBase(out used);
            if ((object)source == null)
            {
                if (finalChance && !WarnedNoBase)
                {
                    WarnedNoBase = true;
                    Log.LogError("No vanilla atgeir (AtgeirBronze, AtgeirIron or AtgeirBlackmetal) was found to build the staffs on. Long Bō added nothing.");
                }
                return;
            }
            if (used != "AtgeirBronze") Log.LogWarning("AtgeirBronze was not found. The staffs are built on " + used + " instead.");
            // FindBo is only used for this log note; the staffs are built either way.
            if (!NotedShogunBo && (object)FindBo() != null)
            {
                NotedShogunBo = true;
                Log.LogInfo("Shogun Eras' Bō is installed. Long Bō's Traveler's Bō is a separate item and both stay available.");
            }
            // Each staff is built inside its own try, so one failure skips only that staff.
            foreach (BoDef def in Defs)
            {
                try { MakeOne(source, def); }
                catch (Exception e) { Log.LogError("Failed to add " + def.Name + ": " + e); }
            }
            // ItemsMade is true only if at least one staff was made; RefreshItemHashes then makes
            // the staffs findable by hash.
            ItemsMade = MadeItems.Count > 0;
            if (ItemsMade) RefreshItemHashes();
        }

        /// <summary>
        /// Rebuilds recipes whose materials were not loaded yet when the
        /// staffs were made.
        /// </summary>
        private static void FillRecipes()
        {
            // Each staff whose recipe lacks materials has its requirement array rebuilt from the
            // definition; one still short afterwards is counted and triggers a single dump of the
            // item list.
            if (MadeItems.Count == 0) return;
            int fixedCount = 0;
            int missing = 0;
            foreach (Made made in MadeItems)
            {
                if (made.Def == null || made.Recipe == null || !RecipeMissing(made)) continue;
                Set(made.Recipe, "m_resources", BuildReqs(made.Def));
                if (RecipeMissing(made)) missing++;
                else fixedCount++;
            }
            if (fixedCount > 0) Trace("Completed " + fixedCount + " recipes.");
            if (missing > 0) NoteItemList();
        }

        private static bool RecipeMissing(Made made)
        {
            // A recipe is incomplete when any definition material cannot be resolved, when it has
            // fewer requirements than the definition lists, or when an entry points at no
            // item.
            foreach (Req req in made.Def.Reqs)
                if ((object)FindPrefab(ResolveItem(req.Item)) == null) return true;
            Array reqs = Get(made.Recipe, "m_resources") as Array;
            if (reqs == null || reqs.Length < made.Def.Reqs.Length) return made.Def.Reqs.Length != 0;
            foreach (object req in reqs)
                if (Get(req, "m_resItem") == null) return true;
            return false;
        }

        private static void NoteItemList()
        {
            // Logs the list size once; in LONGBO_TRACE builds it also traces up to 12 item names
            // containing Wood, Bronze or Iron, since Trace calls compile away otherwise.
            if (LoggedItemList) return;
            LoggedItemList = true;
            IList items = Get(Db(), "m_items") as IList;
            int count = items != null ? items.Count : 0;
            Log.LogWarning("Materials are still missing. The item list has " + count + " entries.");
            if (items == null) return;
            int shown = 0;
            foreach (object o in items)
            {
                GameObject go = o as GameObject;
                if ((object)go == null) continue;
                string name = go.name;
                if (name == null) continue;
                if (name.IndexOf("Wood", StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Bronze", StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Iron", StringComparison.OrdinalIgnoreCase) < 0) continue;
                Trace("  " + name);
                if (++shown >= 12) break;
            }
        }

        /// <summary>Shogun Eras' own Bō, when it is installed.</summary>
        private static GameObject FindBo()
        {
            // Three spellings are tried first, then the item and prefab lists are scanned for
            // SER-prefixed names other than bokken or kanobo ones. A name ending in _Bo, a
            // description containing long wooden staff, or an item name containing Bō marks the
            // match.
            foreach (string name in new[] { "SER_Bo", "SER_BO", "Ser_Bo" })
            {
                GameObject go = FindPrefab(name);
                if ((object)go != null) return go;
            }
            foreach (GameObject go in AllPrefabs())
            {
                if ((object)go == null || string.IsNullOrEmpty(go.name)) continue;
                if (go.name.Equals("SER_Bo", StringComparison.OrdinalIgnoreCase)) return go;
                if (!go.name.StartsWith("SER", StringComparison.OrdinalIgnoreCase)
                    || go.name.IndexOf("bokken", StringComparison.OrdinalIgnoreCase) >= 0
                    || go.name.IndexOf("kanobo", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (go.name.EndsWith("_Bo", StringComparison.OrdinalIgnoreCase)) return go;
                Type dropType = AccessTools.TypeByName("ItemDrop");
                Component drop = dropType == null ? null : go.GetComponent(dropType);
                object shared = (object)drop == null ? null : Get(Get(drop, "m_itemData"), "m_shared");
                string description = Get(shared, "m_description") as string ?? "";
                string itemName = Get(shared, "m_name") as string ?? "";
                if (description.IndexOf("long wooden staff", StringComparison.OrdinalIgnoreCase) >= 0) return go;
                if (itemName.IndexOf("Bō", StringComparison.Ordinal) >= 0) return go;
            }
            return null;
        }

        private static List<GameObject> AllPrefabs()
        {
            // Merges ObjectDB items and ZNetScene prefabs into one list; a prefab present in both
            // appears twice, and entries that are not GameObjects are dropped.
            List<GameObject> seen = new List<GameObject>();
            void AddAll(IList list)
            {
                if (list == null) return;
                foreach (object o in list)
                {
                    GameObject go = o as GameObject;
                    if ((object)go != null) seen.Add(go);
                }
            }
            object db = Db();
            if (db != null) AddAll(Get(db, "m_items") as IList);
            object scene = ZNetScene();
            if (scene != null) AddAll(Get(scene, "m_prefabs") as IList);
            return seen;
        }

        private static bool Listed()
        {
            // True only when every made staff has an item of its id in the current database's
            // list, compared without case; an empty MadeItems gives false.
            if (MadeItems.Count == 0) return false;
            IList items = Get(ItemDb(), "m_items") as IList;
            if (items == null) return false;
            foreach (Made made in MadeItems)
            {
                if (made.Def == null) return false;
                if ((object)FindInList(items, made.Def.Id) == null) return false;
            }
            return true;
        }

        /// <summary>
        /// Removes and destroys every staff made so far, so they can be made
        /// again for a new ObjectDB.
        /// </summary>
        private static void ForgetItems()
        {
            // Unlike UnhookWorld this destroys the prefabs and recipes, clears MadeItems and
            // Prefabs, and resets every flag and learned forge, so the next EnsureItems starts
            // from nothing.
            object db = Db();
            IList items = db == null ? null : Get(db, "m_items") as IList;
            IList recipes = db == null ? null : Get(db, "m_recipes") as IList;
            object scene = ZNetScene();
            IList prefabs = scene == null ? null : Get(scene, "m_prefabs") as IList;
            IDictionary named = scene == null ? null : Get(scene, "m_namedPrefabs") as IDictionary;
            foreach (Made made in MadeItems)
            {
                if (made.Def != null)
                {
                    RemoveNamed(items, made.Def.Id);
                    RemoveNamed(recipes, "Recipe_" + made.Def.Id);
                }
                if (prefabs != null && (object)made.Prefab != null)
                {
                    for (int i = prefabs.Count - 1; i >= 0; i--)
                        if (prefabs[i] == (object)made.Prefab) prefabs.RemoveAt(i);
                }
                if (named != null && (object)made.Prefab != null)
                {
                    object hash = RealHash(made.Prefab.name);
                    if (hash != null && named.Contains(hash) && named[hash] == (object)made.Prefab) named.Remove(hash);
                }
                // Unity's Destroy takes effect at the end of the frame; by then the objects are
                // already out of every list touched above.
                if ((object)made.Prefab != null) UnityEngine.Object.Destroy(made.Prefab);
                if (made.Recipe != null) UnityEngine.Object.Destroy(made.Recipe as UnityEngine.Object);
            }
            MadeItems.Clear();
            Prefabs.Clear();
            ItemsMade = false;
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

        public static void AfterItemDropAwake(Component __instance)
        {
            try
            {
                // The spawned item's name is cut at its first '(' and trimmed; when it matches a
                // staff id, the instance's m_dropPrefab is set to that staff. Errors are swallowed
                // so no item's Awake is interrupted.
                if ((object)__instance == null || (object)__instance.gameObject == null) return;
                string name = __instance.gameObject.name;
                int cut = name.IndexOf('(');
                if (cut >= 0) name = name.Substring(0, cut);
                name = name.Trim();
                GameObject prefab;
                if (Prefabs.TryGetValue(name, out prefab) && (object)prefab != null)
                    Set(Get(__instance, "m_itemData"), "m_dropPrefab", prefab);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds one staff: the cloned atgeir with the staff's stats, icon,
        /// attacks and look, and its recipe, both added to the item lists.
        /// </summary>
        private static void MakeOne(GameObject source, BoDef def)
        {
            // Every config entry for a staff lives in the section named by its id; a disabled
            // staff returns before anything is built.
            if (!Cfg.Bind(def.Id, "Enabled", true, "Craft and spawn " + def.Name + ".").Value) return;
            // The global multiplier is clamped to 0.05..10 and applied to every damage value read
            // below. Example: Silver's spirit 15 with a multiplier of 2 becomes 30, and its
            // per-quality 2 becomes 4.
            float mult = Mathf.Clamp(DamageMultiplier.Value, 0.05f, 10f);
            float blunt = Cfg.Bind(def.Id, "Blunt", def.Blunt, "Quality 1 blunt.").Value * mult;
            float bluntPer = Cfg.Bind(def.Id, "Blunt per quality", def.BluntPer, "Blunt added for each quality above 1.").Value * mult;
            float pierce = Cfg.Bind(def.Id, "Pierce", def.Pierce, "Quality 1 pierce, added on top of blunt.").Value * mult;
            float piercePer = Cfg.Bind(def.Id, "Pierce per quality", def.PiercePer, "Pierce added for each quality above 1.").Value * mult;
            // A staff without a known Extra gets null here, and its elemental config entries are
            // never bound.
            string extraField = ExtraField(def.Extra);
            float extra = 0f;
            float extraPer = 0f;
            if (extraField != null)
            {
                extra = Cfg.Bind(def.Id, def.Extra, def.ExtraAmt, "Quality 1 " + def.Extra.ToLower() + ", added on top of blunt.").Value * mult;
                extraPer = Cfg.Bind(def.Id, def.Extra + " per quality", def.ExtraPer, def.Extra + " added for each quality above 1.").Value * mult;
            }

            // The clone sits under the inactive holder, so it never becomes a live object in the
            // scene while serving as a prefab.
            GameObject clone = CloneInactive(source, def.Id);
            Type dropType = AccessTools.TypeByName("ItemDrop");
            Component drop = clone.GetComponent(dropType);
            object itemData = Get(drop, "m_itemData");
            object shared = Get(itemData, "m_shared");
            Set(shared, "m_name", def.Name);
            Set(shared, "m_description", def.Description);
            Set(shared, "m_dlc", "");
            Set(shared, "m_maxQuality", 4);
            Set(shared, "m_weight", def.Weight);
            Set(shared, "m_maxDurability", def.Durability);
            Set(shared, "m_durabilityPerLevel", def.DurabilityPer);
            Set(shared, "m_blockPower", def.Block);
            // Block power gains nothing per quality, and the timed block bonus is fixed at 2 for
            // every staff.
            Set(shared, "m_blockPowerPerLevel", 0f);
            Set(shared, "m_timedBlockBonus", 2f);
            Set(shared, "m_attackForce", def.Knockback);
            // The clone's own item data starts fully repaired at quality 1 and names the clone
            // itself as drop prefab, so a dropped staff comes back as the staff.
            Set(itemData, "m_durability", def.Durability);
            Set(itemData, "m_quality", 1);
            Set(itemData, "m_dropPrefab", clone);
            // WriteDamages zeroes every other damage kind, so slash and any other value from the
            // atgeir do not carry over.
            WriteDamages(shared, "m_damages", blunt, pierce, extraField, extra);
            WriteDamages(shared, "m_damagesPerLevel", bluntPer, piercePer, extraField, extraPer);
            SetIcon(shared, def, source);
            // The secondary first costs twice the primary stamina; ApplySlam may replace that
            // attack right after with the slam and its own cost.
            SetStamina(Get(shared, "m_attack"), def.Stamina);
            SetStamina(Get(shared, "m_secondaryAttack"), def.Stamina * 2f);
            ApplySlam(shared, def);
            // Hit status is set here and again on later publish passes, since its status effects
            // may not exist yet.
            ApplyHitStatus(shared, def.Extra);
            // ParkPrefab has to run before MeasureShaft: LiveIn rejects renderers under any object
            // switched off by itself, and that includes the clone root.
            ParkPrefab(clone);

            ShaftFit fit = MeasureShaft(clone);
            if (fit == null)
            {
                Log.LogWarning(def.Name + ": the atgeir shaft could not be measured, so the staff keeps the atgeir's look.");
            }
            else
            {
                // With new models enabled the painted model is tried first; the cylinder look is
                // used when the option is off or NewLook returns false. The trail is refitted
                // either way.
                if (!(UseNewModels != null && UseNewModels.Value) || !NewLook(clone, def, fit)) Dress(clone, def, fit);
                FitTrail(clone, fit);
            }
            // Recorded by id for AfterItemDropAwake and RefreshItemHashes.
            Prefabs[def.Id] = clone;

            Type recipeType = AccessTools.TypeByName("Recipe");
            // The recipe points at the clone's ItemDrop, makes one item and starts at station
            // level 1 until BindStations sets the real level.
            ScriptableObject recipe = ScriptableObject.CreateInstance(recipeType);
            recipe.name = "Recipe_" + def.Id;
            Set(recipe, "m_item", drop);
            Set(recipe, "m_amount", 1);
            Set(recipe, "m_enabled", true);
            Set(recipe, "m_minStationLevel", 1);
            Set(recipe, "m_resources", BuildReqs(def));

            // An older entry with the same name is removed first, so a rebuild never leaves two
            // items or two recipes with one name.
            object db = ItemDb();
            IList items = (IList)Get(db, "m_items");
            RemoveNamed(items, def.Id);
            items.Add(clone);
            IList recipes = (IList)Get(db, "m_recipes");
            RemoveNamed(recipes, "Recipe_" + def.Id);
            recipes.Add(recipe);
            MadeItems.Add(new Made { Prefab = clone, Recipe = recipe, Def = def });
            Trace(def.Name + " added" + (extraField == null ? "" : " " + def.Extra.ToLower() + " " + extra + " +" + extraPer) + ".");
        }

        private static void RefreshItemHashes()
        {
            // Asks the database to rebuild its lookups (UpdateRegisters, else UpdateItemHashes,
            // only if parameterless), guarded by InRegisters, then writes each staff into
            // m_itemByHash under the stable hash of its id, replacing any entry there.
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
                if (hash != null && (object)pair.Value != null) byHash[hash] = pair.Value;
            }
        }

        private static Array BuildReqs(BoDef def)
        {
            // Builds the game's Piece.Requirement array. A material without a prefab is left out,
            // so the array can be shorter than Reqs; every entry has m_recover set.
            Type pieceType = AccessTools.TypeByName("Piece");
            Type reqType = pieceType.GetNestedType("Requirement");
            List<object> list = new List<object>();
            foreach (Req req in def.Reqs)
            {
                GameObject prefab = FindPrefab(ResolveItem(req.Item));
                if ((object)prefab == null)
                {
                    // The warning fires only once stock materials exist; before that the absence
                    // is expected and passes silently.
                    if (VanillaReady()) Log.LogWarning(def.Name + " is missing material " + req.Item + ". That part of the recipe was skipped.");
                    else if (!WarnedWait) WarnedWait = true;
                    continue;
                }
                Component drop = prefab.GetComponent(AccessTools.TypeByName("ItemDrop"));
                object entry = Activator.CreateInstance(reqType);
                Set(entry, "m_resItem", drop);
                Set(entry, "m_amount", req.Amount);
                Set(entry, "m_amountPerLevel", req.PerLevel);
                Set(entry, "m_recover", true);
                list.Add(entry);
            }
            Array result = Array.CreateInstance(reqType, list.Count);
            for (int i = 0; i < list.Count; i++) result.SetValue(list[i], i);
            return result;
        }

        private static bool VanillaReady()
        {
            // Stock items count as loaded once Wood or FineWood can be found.
            return (object)FindPrefab("Wood") != null || (object)FindPrefab("FineWood") != null;
        }

        private static string ResolveItem(string name)
        {
            // A name that resolves is kept; FlametalNew falls back to Flametal when only that
            // exists; otherwise the name comes back unchanged and BuildReqs will skip it.
            if ((object)FindPrefab(name) != null) return name;
            if (name == "FlametalNew" && (object)FindPrefab("Flametal") != null) return "Flametal";
            return name;
        }

        private static void BindStations()
        {
            // Each staff gets the first existing station from its list. The level is read from
            // config, whose default is MinLevel, so a run without the first choice never stores 1;
            // a fallback station left at that default gets 1, and the level is raised to at least
            // 1. Example: Iron Bō at Forgeshogun_stone gets 3; with only forge it gets 1.
            if (MadeItems.Count == 0) return;
            if (!StationsReady())
            {
                if (!WarnedStations) WarnedStations = true;
                return;
            }
            foreach (Made made in MadeItems)
            {
                bool preferred;
                GameObject stationGo = PickStation(made.Def, out preferred);
                int level = made.Def.MinLevel;
                level = Cfg.Bind(made.Def.Id, "Station level", level, preferred
                    ? "Minimum station level. Defaults to the Shogun table's level for this tier."
                    : "Shogun table was missing, so this crafts at station level 1 on the fallback bench.").Value;
                if (!preferred && level == made.Def.MinLevel) level = 1;
                // With no station found the recipe keeps whatever station it had and is set to
                // level 1.
                if ((object)stationGo == null)
                {
                    Log.LogWarning(made.Def.Name + " has no crafting station. It will craft from the inventory.");
                    Set(made.Recipe, "m_minStationLevel", 1);
                }
                else
                {
                    Component station = StationOn(stationGo, AccessTools.TypeByName("CraftingStation"));
                    Set(made.Recipe, "m_craftingStation", station);
                    Set(made.Recipe, "m_repairStation", station);
                    Set(made.Recipe, "m_minStationLevel", Math.Max(1, level));
                    Trace(made.Def.Name + " crafts at " + ((object)station == null ? stationGo.name : Convert.ToString(Get(station, "m_name"))));
                }
            }
            // Forges learned from other recipes then take over crafting and repair station for
            // their whole group, overriding the picks made above.
            LearnFromShogun();
            if ((object)ClanKnown != null) PointGroup(ClanKnown, false);
            if ((object)DragonKnown != null) PointGroup(DragonKnown, true);
        }

        private static bool StationsReady()
        {
            // Ready once any one of the stock or forge station prefabs can be found.
            return (object)FindPrefab("forge") != null
                || (object)FindPrefab("piece_workbench") != null
                || (object)FindPrefab("Forgeshogun_stone") != null
                || (object)FindPrefab("Forgeshogun_black") != null;
        }

        private static void PointGroup(object station, bool dragon)
        {
            // Sets crafting and repair station on the dragon staffs when dragon is true, on every
            // other group when it is false.
            foreach (Made made in MadeItems)
            {
                if ((made.Def.Group == "dragon") != dragon) continue;
                Set(made.Recipe, "m_craftingStation", station);
                Set(made.Recipe, "m_repairStation", station);
            }
        }

        private static GameObject PickStation(BoDef def, out bool preferred)
        {
            // A non-empty comma-separated config list replaces the default one; blank names are
            // skipped, and the first name that is a prefab with a CraftingStation on it or its
            // children wins.
            string custom = Cfg.Bind(def.Id, "Station prefabs", "", "Optional comma-separated prefab names. First one that exists wins. Empty uses the default list.").Value;
            string[] names = string.IsNullOrEmpty(custom) ? DefaultStations(def.Group) : custom.Split(',');
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i].Trim();
                if (name.Length == 0) continue;
                GameObject go = FindPrefab(name);
                Type craftingType = AccessTools.TypeByName("CraftingStation");
                if ((object)go != null && (object)StationOn(go, craftingType) != null)
                {
                    // preferred means the winner is the first default entry, or the first custom
                    // entry when a list is configured, even if a blank name came before it.
                    preferred = string.IsNullOrEmpty(custom) ? name == DefaultStations(def.Group)[0] : i == 0;
                    return go;
                }
            }
            preferred = false;
            return null;
        }

        private static string[] DefaultStations(string group)
        {
            // Dragon staffs try the black forge, then blackforge, then forge; clan staffs the
            // stone forge, then forge; anything else the stone forge, then piece_workbench.
            if (group == "dragon") return new[] { "Forgeshogun_black", "blackforge", "forge" };
            if (group == "clan") return new[] { "Forgeshogun_stone", "forge" };
            return new[] { "Forgeshogun_stone", "piece_workbench" };
        }

        private static Component StationOn(GameObject prefab, Type craftingType)
        {
            // The station component is looked for on the root first, then in its children
            // including inactive ones.
            if ((object)prefab == null || craftingType == null) return null;
            Component own = prefab.GetComponent(craftingType);
            if ((object)own != null) return own;
            return prefab.GetComponentInChildren(craftingType, true);
        }

        private static GameObject CloneInactive(GameObject source, string name)
        {
            // The holder is created inactive and survives scene loads; everything instantiated
            // under it is inactive in the hierarchy however its own flag is set.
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
        /// Adds the staffs (and the slam novas) to ZNetScene's spawn lists,
        /// never replacing a different prefab under the same hash.
        /// </summary>
        private static void RegisterWorldPrefabs()
        {
            // Novas go first; then each staff prefab is added to m_prefabs once by reference and
            // to m_namedPrefabs under its stable hash.
            RegisterNova();
            object scene = ZNetScene();
            if (scene == null) return;
            IList prefabs = Get(scene, "m_prefabs") as IList;
            IDictionary named = Get(scene, "m_namedPrefabs") as IDictionary;
            foreach (Made made in MadeItems)
            {
                if ((object)made.Prefab == null) continue;
                if (prefabs != null && !ContainsGo(prefabs, made.Prefab)) prefabs.Add(made.Prefab);
                if (named == null) continue;
                object hash = RealHash(made.Prefab.name);
                // Without the game's hash method the staff is left out of the hash table entirely.
                if (hash == null)
                {
                    Log.LogError(made.Prefab.name + " was not added to the spawn list. Valheim's hash method was not found, and a guessed hash could replace a vanilla prefab.");
                    continue;
                }
                GameObject taken = named.Contains(hash) ? named[hash] as GameObject : null;
                // A different prefab with a different name under the same hash is kept and the
                // clash logged; the same prefab, or another object with the same name, is
                // overwritten.
                if ((object)taken != null && (object)taken != made.Prefab && taken.name != made.Prefab.name)
                    Log.LogError("Refusing to replace " + taken.name + " with " + made.Prefab.name + ".");
                else
                    named[hash] = made.Prefab;
            }
        }

        private static object RealHash(string text)
        {
            // Null when the hash method is missing or the text is empty; otherwise the boxed
            // result of the game's stable hash, used as the dictionary key.
            MethodInfo hash = HashMethod();
            if (hash == null || string.IsNullOrEmpty(text)) return null;
            return hash.Invoke(null, new object[] { text });
        }

        private static MethodInfo HashMethod()
        {
            // The lookup runs once, in two possible extension classes; a failure is logged and
            // cached as null, so hash-based registration and lookups stay off for the session.
            if (HashLooked) return HashMethodInfo;
            HashLooked = true;
            foreach (string name in new[] { "StringExtensionMethods", "StringExtension" })
            {
                Type t = QuietType(name, null);
                if (t == null) continue;
                HashMethodInfo = AccessTools.Method(t, "GetStableHashCode", new[] { typeof(string) });
                if (HashMethodInfo != null) return HashMethodInfo;
            }
            Log.LogError("GetStableHashCode was not found. Staff spawn registration was skipped so a bad hash cannot overwrite Wood or any other vanilla prefab.");
            return null;
        }

        /// <summary>A loaded type by name (and namespace), without throwing.</summary>
        private static Type QuietType(string name, string ns)
        {
            // Scans every loaded assembly; one that cannot load all its types still yields those
            // it could, and any other failure skips it. With ns null the first type with that
            // simple name wins.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                catch { continue; }
                if (types == null) continue;
                foreach (Type t in types)
                {
                    if (t == null || t.Name != name) continue;
                    if (ns == null || t.Namespace == ns) return t;
                }
            }
            return null;
        }

        private static string ExtraField(string extra)
        {
            // Maps an Extra name to a field of the game's damage value; an empty or unknown name
            // gives null, which leaves the staff without elemental damage.
            switch (extra)
            {
                case "Poison": return "m_poison";
                case "Pierce": return "m_pierce";
                case "Spirit": return "m_spirit";
                case "Lightning": return "m_lightning";
                case "Fire": return "m_fire";
                case "Frost": return "m_frost";
                default: return null;
            }
        }

        // ---------- hit statuses ----------

        private static void ApplyAllHitStatus()
        {
            // Re-applies the hit status to each staff's shared data, reached through its prefab's
            // ItemDrop.
            if (MadeItems.Count == 0) return;
            Type t = AccessTools.TypeByName("ItemDrop");
            foreach (Made made in MadeItems)
            {
                if (made.Def == null || made.Prefab == null || t == null) continue;
                Component drop = made.Prefab.GetComponent(t);
                ApplyHitStatus(Get(Get(drop, "m_itemData"), "m_shared"), made.Def.Extra);
            }
        }

        /// <summary>
        /// Gives the Infernal staff its burn marker and the Rime staff its
        /// chill as the attack status effect, applied on every hit.
        /// </summary>
        private static void ApplyHitStatus(object shared, string extra)
        {
            // Only Fire and Frost staffs get a hit status; any other Extra returns with name still
            // null.
            if (shared == null) return;
            object status = null;
            string name = null;
            if (extra == "Fire")
            {
                name = "Burning";
                // The burn multiplier goes into the static BeforeAddFireDamage reads, clamped to
                // 0..10. With Burning on hit off, name is cleared and the item's status is left as
                // it is.
                InfernalBurnMult = Mathf.Clamp(Cfg.Bind("BBL_BoInfernal",
                    "Burn damage multiplier", 1.5f,
                    "Scales only the burn that ticks after an Infernal hit (thrust and slam). The hit itself is not changed. 1 is the base game. Enemies immune to fire still do not burn. Restart the game after changing.").Value, 0f, 10f);
                if (Cfg.Bind("BBL_BoInfernal", "Burning on hit", true,
                    "Infernal hits (thrust and slam) set enemies on fire from their fire damage, with the burn scaled by Burn damage multiplier. Off: plain base game burn. Restart the game after changing.").Value)
                    status = InfernalBurnMarker();
                else name = null;
            }
            else if (extra == "Frost")
            {
                name = "Frost";
                // Seconds are clamped to 0..30; 0 clears name the same way and adds no chill.
                float secs = Mathf.Clamp(Cfg.Bind("BBL_BoRime", "Frost on hit seconds", 3f,
                    "Every hit (thrust and slam) slows the enemy with frost for this many seconds, strongest at first. Enemies that resist frost are not slowed, as in the base game. 0 turns it off. Restart the game after changing.").Value, 0f, 30f);
                if (secs > 0) status = MakeRimeChill(secs);
                else name = null;
            }
            if (name == null) return;
            // A missing status leaves the item unchanged; the warning is shown once per session
            // across all staffs.
            if (status == null) { if (!WarnedStatus) { WarnedStatus = true; Log.LogWarning("Could not find the " + name + " status effect yet. The hit will still carry the damage."); } return; }
            // Chance 1 puts the status on every hit.
            Set(shared, "m_attackStatusEffect", status);
            Set(shared, "m_attackStatusEffectChance", 1f);
        }

        /// <summary>
        /// A hidden StatusEffect that marks a hit as an Infernal one. Its name
        /// and tooltip follow the game's own Burning.
        /// </summary>
        private static object InfernalBurnMarker()
        {
            // The marker is created once, hidden and kept across scenes; its NameHash is the value
            // BeforeRpcDamage looks for on a hit. A 0 hash, or no NameHash method, makes this
            // return null, so no marker is set.
            if (InfernalMarker == null || (InfernalMarker as UnityEngine.Object) == null)
            {
                Type seType = AccessTools.TypeByName("StatusEffect");
                if (seType == null) return null;
                ScriptableObject marker = ScriptableObject.CreateInstance(seType);
                marker.name = InfernalBurnName;
                marker.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(marker);
                InfernalMarker = marker;
                MethodInfo nameHashM = AccessTools.Method(seType, "NameHash");
                InfernalMarkerHash = nameHashM == null ? 0 : (int) nameHashM.Invoke(marker, null);
            }
            // Display name and tooltip are copied from the game's Burning on every call, so they
            // fill in once Burning is loaded.
            object burning = FindStatus("Burning");
            if (burning != null)
            {
                Set(InfernalMarker, "m_name", Get(burning, "m_name"));
                Set(InfernalMarker, "m_tooltip", Get(burning, "m_tooltip"));
            }
            return InfernalMarkerHash == 0 ? null : InfernalMarker;
        }

        // ---------- the Infernal burn on the hit ----------

        private const string InfernalBurnName = "BBL_SE_InfernalBurn";
        private static object InfernalMarker;            // the hidden StatusEffect carried by an Infernal hit
        private static int InfernalMarkerHash;           // its name hash
        private static float InfernalBurnMult = 1.5f;    // applied in AddFireDamage during a marked hit
        /// <summary>
        /// Counts marked hits being processed on this thread; ThreadStatic keeps each thread's
        /// count apart.
        /// </summary>
        [ThreadStatic] private static int InfernalHitDepth;

        private static FieldInfo HitStatusField;         // HitData.m_statusEffectHash

        private static void PatchInfernalBurn(Harmony harmony)
        {
            // Needs Character.RPC_Damage, Character.AddFireDamage and HitData.m_statusEffectHash;
            // if any is missing, neither method is patched.
            Type charType = AccessTools.TypeByName("Character");
            Type hitType = AccessTools.TypeByName("HitData");
            MethodInfo rpc = charType == null ? null : AccessTools.Method(charType, "RPC_Damage");
            MethodInfo fire = charType == null ? null : AccessTools.Method(charType, "AddFireDamage");
            HitStatusField = hitType == null ? null : AccessTools.Field(hitType, "m_statusEffectHash");
            if (rpc == null || fire == null || HitStatusField == null)
            {
                Log.LogWarning("Could not patch the Infernal burn. Infernal burns like the base game.");
                return;
            }
            // The decrement sits in a finalizer rather than a postfix, so it runs even when
            // RPC_Damage throws.
            harmony.Patch(rpc,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(LongBoPlugin), "BeforeRpcDamage")),
                finalizer: new HarmonyMethod(AccessTools.Method(typeof(LongBoPlugin), "AfterRpcDamage")));
            harmony.Patch(fire, prefix: new HarmonyMethod(AccessTools.Method(typeof(LongBoPlugin), "BeforeAddFireDamage")));
        }

        /// <summary>
        /// A hit carrying the Infernal marker has the marker taken off, and the
        /// fire damage added while the hit is processed is scaled by Burn
        /// damage multiplier.
        /// </summary>
        private static void BeforeRpcDamage(object hit, out bool __state)
        {
            // Harmony binds hit to RPC_Damage's parameter of that name. A hit carrying the marker
            // hash has it set to 0 before the original runs, so the hit goes on with no status
            // effect hash, and the depth counter marks the call as Infernal.
            __state = false;
            if (hit == null || InfernalMarkerHash == 0 || HitStatusField == null) return;
            if ((int) HitStatusField.GetValue(hit) != InfernalMarkerHash) return;
            HitStatusField.SetValue(hit, 0);
            __state = true;
            InfernalHitDepth++;
        }

        private static Exception AfterRpcDamage(Exception __exception, bool __state)
        {
            // Decrements only for a call its prefix counted, and returns the exception unchanged
            // so the game still sees it.
            if (__state && InfernalHitDepth > 0) InfernalHitDepth--;
            return __exception;
        }

        private static void BeforeAddFireDamage(ref float damage)
        {
            // During a marked hit, positive fire damage passed to AddFireDamage is scaled.
            // Example: 20 fire with the default 1.5 becomes 30 for the burn.
            if (InfernalHitDepth > 0 && damage > 0) damage *= InfernalBurnMult;
        }

        // ---------- the Rime chill on the hit ----------

        // One copy of the game's Frost status, with its own name and the
        // configured duration, added to the ObjectDB status list.

        private const string RimeChillName = "BBL_SE_RimeChill";

        /// <summary>
        /// Cached clone of Frost; a clone Unity has destroyed is rebuilt on the next call.
        /// </summary>
        private static object RimeChill;                 // the chill StatusEffect every Rime hit carries

        /// <summary>
        /// The chill: a clone of Frost with the configured seconds. A chill of
        /// the same name already in the list is used instead.
        /// </summary>
        private static object MakeRimeChill(float secs)
        {
            object db = ItemDb();
            // The status list is found under either spelling of its field; without it no chill is
            // made.
            IList statuses = Get(db, "m_StatusEffects") as IList ?? Get(db, "m_statusEffects") as IList;
            if (statuses == null) return null;
            if (RimeChill == null || (RimeChill as UnityEngine.Object) == null)
            {
                UnityEngine.Object frost = FindStatus("Frost") as UnityEngine.Object;
                if (frost == null) return null;
                // The clone gets its own name, so its name hash differs from Frost's, and it is
                // kept across scene loads.
                UnityEngine.Object clone = UnityEngine.Object.Instantiate(frost);
                clone.name = RimeChillName;
                UnityEngine.Object.DontDestroyOnLoad(clone);
                RimeChill = clone;
            }
            // The duration is rewritten on every call, so the latest config value applies.
            Set(RimeChill, "m_ttl", secs);
            bool owned = false;
            // An entry with the chill's name that is not this clone is returned in its place, so
            // the list gets no second entry of that name; the clone is added only when no entry
            // bears the name.
            foreach (object s in statuses)
            {
                UnityEngine.Object u = s as UnityEngine.Object;
                if ((object) u == null || u == null || u.name != RimeChillName) continue;
                owned = s == RimeChill;
                if (!owned) return s;
            }
            if (!owned) statuses.Add(RimeChill);
            return RimeChill;
        }

        private static object FindStatus(string name)
        {
            // Searches both spellings of the status list for an exact name; null without a
            // database or a match.
            object db = Db();
            if (db == null) return null;
            foreach (string field in new[] { "m_StatusEffects", "m_statusEffects" })
            {
                IList list = Get(db, field) as IList;
                if (list == null) continue;
                foreach (object s in list)
                {
                    UnityEngine.Object u = s as UnityEngine.Object;
                    if ((object) u != null && u.name == name) return s;
                }
            }
            return null;
        }

        // ---------- stats ----------

        private static void WriteDamages(object shared, string field, float blunt, float pierce, string extraField, float extra)
        {
            // Reflection writes land on the object held in damages, and the final Set stores it
            // back in the field. Every float field is written: blunt and pierce get their values,
            // the extra field its amount, and all others 0.
            object damages = Get(shared, field);
            if (damages == null)
            {
                FieldInfo f = shared.GetType().GetField(field, Flags);
                if (f == null) return;
                damages = Activator.CreateInstance(f.FieldType);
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
            Set(shared, field, damages);
        }

        private static void SetStamina(object attack, float stamina)
        {
            // A null attack or a missing m_attackStamina field is ignored.
            if (attack == null) return;
            FieldInfo f = attack.GetType().GetField("m_attackStamina", Flags);
            if (f != null) f.SetValue(attack, stamina);
        }

        private static void ParkPrefab(GameObject go)
        {
            // Switches the object itself on and zeroes its local position and rotation; under the
            // inactive holder it stays inactive in the hierarchy.
            go.SetActive(true);
            Transform t = go.transform;
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;
        }

        // ---------- the plain look ----------

        // The dressed staff's length in its own units; its ends are at plus
        // and minus FrameHalf.
        private const float FrameHalf = 0.2606f;

        /// <summary>
        /// The shared material every dressed part copies: the atgeir blade's
        /// material, cleaned.
        /// </summary>
        private static Material DressDonor;

        /// <summary>
        /// The older look: the atgeir is hidden and a staff is built from
        /// cylinders (shaft, grip wrap, caps, rings and bands) coloured per staff.
        /// </summary>
        private static void Dress(GameObject clone, BoDef def, ShaftFit fit)
        {
            Color wood, metal, wrap, glow;
            float metalness, gloss, capLen;
            Look(def.Id, out wood, out metal, out wrap, out glow, out metalness, out gloss, out capLen);
            // Look leaves the wood pure white for staffs it does not tint; white is replaced here
            // by a plain brown.
            if (wood.r > 0.99f && wood.g > 0.99f && wood.b > 0.99f) wood = new Color(0.62f, 0.45f, 0.28f, 1f);
            // One cleaned copy of the first dressed staff's blade material serves every staff;
            // without it the atgeir look is kept and nothing is hidden.
            if (DressDonor == null) DressDonor = CleanMaterial(fit.Blade.sharedMaterial, "LongBo_Plain");
            if (DressDonor == null)
            {
                Log.LogWarning(def.Name + " has no material to dress with and keeps the atgeir's look.");
                return;
            }
            HideOriginal(clone);
            GameObject staffGo = new GameObject("LongBo_Plain");
            staffGo.layer = fit.Blade.gameObject.layer;
            Transform staff = staffGo.transform;
            staff.SetParent(fit.Group, false);
            // The frame is centred between the ends and turned so its local Z runs from butt to
            // top.
            staff.localPosition = (fit.Butt + fit.Top) * 0.5f;
            staff.localRotation = Quaternion.FromToRotation(Vector3.forward, fit.Axis);
            // The frame is 2 × FrameHalf = 0.5212 long, so this uniform scale stretches it to the
            // shaft. Example: a 3.774 shaft gives about 7.24.
            float scale = fit.Length / (2f * FrameHalf);
            staff.localScale = new Vector3(scale, scale, scale);
            // EndCap reads this to pick and seed the wear texture for the staff being dressed.
            WearFor = def.Id;
            Color none = new Color(0f, 0f, 0f, 1f);
            // The shaft (0.5172) is a little shorter than the frame, so the end caps cover its
            // ends.
            Band(staff, "shaft", 0f, 0.5172f, 0.0055f, wood, 0f, 0.15f, none);
            // The hand's position along the shaft as a share from butt to top, clamped to 0..1,
            // then mapped to frame Z. Example: butt at 1.774 on a 3.774 shaft gives about 0.47 and
            // gripZ about -0.2606 + 0.47 × 0.5212 ≈ -0.016.
            float grip = Mathf.Clamp01(Vector3.Dot(-fit.Butt, fit.Axis) / fit.Length);
            float gripZ = -FrameHalf + grip * 2f * FrameHalf;
            // Only these three staffs get a glowing grip wrap; the others pass a black glow, which
            // leaves emission off.
            bool wrapGlows = def.Id == "BBL_BoBlackmetal" || def.Id == "BBL_BoStorm" || def.Id == "BBL_BoRime";
            Band(staff, "grip_wrap", gripZ, 0.05f, 0.0062f, wrap, 0f, 0.2f, wrapGlows ? glow : none);

            // Each branch adds the staff's own caps and bands; the wood staff matches none and
            // keeps only shaft and grip.
            if (def.Id == "BBL_BoBronze")
            {
                EndCap(staff, FrameHalf, capLen, metal, metalness, gloss, none);
                EndCap(staff, -FrameHalf, capLen, metal, metalness, gloss, none);
                Band(staff, "ring_tip", 0.2f, 0.012f, 0.0064f, metal, metalness, gloss, none);
                Band(staff, "ring_butt", -0.2f, 0.012f, 0.0064f, metal, metalness, gloss, none);
            }
            else if (def.Id == "BBL_BoIron")
            {
                EndCap(staff, FrameHalf, capLen, metal, metalness, gloss, none);
                EndCap(staff, -FrameHalf, capLen, metal, metalness, gloss, none);
            }
            else if (def.Id == "BBL_BoSilver")
            {
                // Silver's caps glow at 35% of its glow colour.
                Color capGlow = new Color(glow.r * 0.35f, glow.g * 0.35f, glow.b * 0.35f, 1f);
                EndCap(staff, FrameHalf, capLen, metal, metalness, gloss, capGlow);
                EndCap(staff, -FrameHalf, capLen, metal, metalness, gloss, capGlow);
                Color inlay = new Color(0.42f, 0.55f, 0.98f, 1f);
                Color inlayGlow = new Color(0.16f, 0.24f, 0.5f, 1f);
                Band(staff, "inlay_tip", 0.175f, 0.01f, 0.006f, inlay, 0.95f, 0.8f, inlayGlow);
                Band(staff, "inlay_butt", -0.175f, 0.01f, 0.006f, inlay, 0.95f, 0.8f, inlayGlow);
            }
            else if (def.Id == "BBL_BoBlackmetal")
            {
                Color capColor = new Color(0.26f, 0.2f, 0.32f, 1f);
                EndCap(staff, FrameHalf, capLen, capColor, 0.7f, 0.35f, none);
                EndCap(staff, -FrameHalf, capLen, capColor, 0.7f, 0.35f, none);
                Color collar = new Color(0.64f, 0.42f, 0.8f, 1f);
                Band(staff, "collar_a", 0.04f, 0.012f, 0.0082f, collar, 0.85f, 0.6f, glow);
                Band(staff, "collar_b", -0.04f, 0.012f, 0.0082f, collar, 0.85f, 0.6f, glow);
            }
            else if (def.Id == "BBL_BoStorm")
            {
                // Storm uses fixed 0.04 caps instead of capLen, as Rime does below.
                EndCap(staff, FrameHalf, 0.04f, metal, metalness, gloss, none);
                EndCap(staff, -FrameHalf, 0.04f, metal, metalness, gloss, none);
                Band(staff, "band_a", -0.17f, 0.024f, 0.0082f, metal, 0.35f, 0.4f, glow);
                Band(staff, "band_b", 0.08f, 0.016f, 0.0082f, metal, 0.35f, 0.4f, glow);
            }
            else if (def.Id == "BBL_BoInfernal")
            {
                EndCap(staff, FrameHalf, capLen, metal, metalness, gloss, glow);
                EndCap(staff, -FrameHalf, capLen, metal, metalness, gloss, glow);
            }
            else if (def.Id == "BBL_BoRime")
            {
                EndCap(staff, FrameHalf, 0.04f, metal, metalness, gloss, glow);
                EndCap(staff, -FrameHalf, 0.04f, metal, metalness, gloss, glow);
                Color frost = new Color(0.9f, 0.97f, 1f, 1f);
                Band(staff, "frost_tip", 0.19f, 0.01f, 0.0062f, frost, 0.4f, 0.6f, glow);
                Band(staff, "frost_butt", -0.19f, 0.01f, 0.0062f, frost, 0.4f, 0.6f, glow);
                Band(staff, "frost_ring", 0.044f, 0.014f, 0.0072f, frost, 0.35f, 0.55f, glow);
            }
        }

        /// <summary>Each staff's colours and finish for the plain look.</summary>
        private static void Look(string id, out Color wood, out Color metal, out Color wrap, out Color glow,
            out float metalness, out float gloss, out float capLen)
        {
            // Defaults: white wood, bronze-coloured metal, brown wrap, no glow and a fairly
            // metallic finish; each case overrides only what differs, and the Bronze staff has no
            // case at all.
            wood = new Color(1f, 1f, 1f, 1f);
            metal = new Color(0.72f, 0.48f, 0.22f, 1f);
            wrap = new Color(0.4f, 0.24f, 0.14f, 1f);
            glow = new Color(0f, 0f, 0f, 1f);
            metalness = 0.85f;
            gloss = 0.55f;
            capLen = 0.0525f;
            switch (id)
            {
                case "BBL_BoWood":
                    wrap = new Color(0.45f, 0.28f, 0.16f, 1f);
                    break;
                case "BBL_BoIron":
                    wood = new Color(0.55f, 0.46f, 0.36f, 1f);
                    metal = new Color(0.78f, 0.8f, 0.82f, 1f);
                    wrap = new Color(0.46f, 0.58f, 0.32f, 1f);
                    metalness = 0.92f;
                    gloss = 0.62f;
                    break;
                case "BBL_BoSilver":
                    wood = new Color(0.58f, 0.42f, 0.26f, 1f);
                    metal = new Color(0.62f, 0.72f, 0.95f, 1f);
                    wrap = new Color(0.38f, 0.48f, 0.78f, 1f);
                    glow = new Color(0.08f, 0.12f, 0.28f, 1f);
                    metalness = 0.92f;
                    gloss = 0.7f;
                    break;
                case "BBL_BoBlackmetal":
                    wood = new Color(0.2f, 0.18f, 0.22f, 1f);
                    metal = new Color(0.58f, 0.46f, 0.72f, 1f);
                    wrap = new Color(0.52f, 0.34f, 0.62f, 1f);
                    glow = new Color(0.16f, 0.06f, 0.24f, 1f);
                    metalness = 0.88f;
                    gloss = 0.62f;
                    break;
                case "BBL_BoStorm":
                    wood = new Color(0.78f, 0.84f, 0.62f, 1f);
                    metal = new Color(0.22f, 0.48f, 0.42f, 1f);
                    wrap = new Color(0.28f, 0.62f, 0.54f, 1f);
                    glow = new Color(0.05f, 0.22f, 0.16f, 1f);
                    metalness = 0.4f;
                    gloss = 0.4f;
                    break;
                case "BBL_BoInfernal":
                    wood = new Color(0.16f, 0.14f, 0.13f, 1f);
                    metal = new Color(0.75f, 0.32f, 0.14f, 1f);
                    wrap = new Color(0.62f, 0.2f, 0.08f, 1f);
                    glow = new Color(0.45f, 0.1f, 0.02f, 1f);
                    metalness = 0.8f;
                    gloss = 0.45f;
                    break;
                case "BBL_BoRime":
                    wood = new Color(0.74f, 0.78f, 0.84f, 1f);
                    metal = new Color(0.9f, 0.96f, 1f, 1f);
                    wrap = new Color(0.55f, 0.78f, 0.95f, 1f);
                    glow = new Color(0.28f, 0.48f, 0.7f, 1f);
                    metalness = 0.72f;
                    gloss = 0.58f;
                    break;
            }
        }

        private static void EndCap(Transform staff, float z, float length, Color color, float metalness, float gloss, Color glow)
        {
            // A cap at zero or positive Z is the tip and uses wear salt 1, one at negative Z the
            // butt with salt 2, so the two ends of one staff get different marks.
            GameObject cap = Band(staff, z >= 0f ? "cap_tip" : "cap_butt", z, length, 0.0069f, color, metalness, gloss, glow);
            if ((object)cap != null) ApplyWear(cap, WearFor, z >= 0f ? 1 : 2);
        }

        /// <summary>
        /// One cylinder along the staff's local Z, with its own copy of the
        /// parent's (or the donor) material in the given colour and finish.
        /// </summary>
        private static GameObject Band(Transform parent, string name, float z, float length, float radius,
            Color color, float metalness, float gloss, Color glow)
        {
            // The stock cylinder is 2 tall with radius 0.5, hence the divisions; after the 90°
            // turn about X its height runs along the frame's Z. Example: length 0.05 and radius
            // 0.0062 give a scale of (0.0124, 0.025, 0.0124).
            GameObject piece = NewCylinder(name);
            if ((object)piece == null) return null;
            piece.transform.SetParent(parent, false);
            SetVec(piece.transform, "localPosition", 0f, 0f, z);
            SetVec(piece.transform, "localScale", radius / 0.5f, length / 2f, radius / 0.5f);
            SetRotX(piece.transform, 90f);
            MeshRenderer renderer = piece.GetComponent<MeshRenderer>();
            if ((object)renderer == null) return piece;
            // The frame object has no renderer, so the donor falls back to DressDonor; each band
            // gets its own copy, so one band's colour never changes another's.
            MeshRenderer parentRenderer = parent.GetComponent<MeshRenderer>();
            Material donor = (object)parentRenderer == null || parentRenderer.sharedMaterials == null || parentRenderer.sharedMaterials.Length == 0
                ? null : parentRenderer.sharedMaterials[0];
            if ((object)donor == null) donor = DressDonor;
            Material mat = CopyMaterial(donor);
            if ((object)mat == null) return piece;
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
            mat.color = color;
            SetFloat(mat, "_Metallic", metalness);
            SetFloat(mat, "_Glossiness", gloss);
            // Emission is switched on only for a visible glow; a near-black glow leaves the
            // cleaned material's emission off.
            if (glow.r + glow.g + glow.b > 0.01f)
            {
                mat.EnableKeyword("_EMISSION");
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", glow);
            }
            renderer.sharedMaterial = mat;
            return piece;
        }

        private static void ApplyWear(GameObject piece, string id, int salt)
        {
            // Puts the staff's wear map into the cap material's _MainTex; a missing id, renderer
            // or material leaves the cap plain.
            if ((object)piece == null || string.IsNullOrEmpty(id)) return;
            Texture wear = WearTexture(id, salt) as Texture;
            if ((object)wear == null) return;
            MeshRenderer renderer = piece.GetComponent<MeshRenderer>();
            if ((object)renderer == null) return;
            Material mat = renderer.sharedMaterial;
            if ((object)mat == null) return;
            mat.SetTexture("_MainTex", wear);
        }

        /// <summary>
        /// A 128 px wear map for a metal cap: darker edge rows plus scratches
        /// and patches seeded from the staff's id, so each staff always gets
        /// the same marks.
        /// </summary>
        private static object WearTexture(string id, int salt)
        {
            // Cached per id and salt, so each cap map is generated once per session.
            string key = id + ":" + salt;
            object cached;
            if (WearCache.TryGetValue(key, out cached)) return cached;

            const int size = 128;
            // Half floats keep the values above 1 that brightening marks leave; an 8-bit format
            // would cut them back to white.
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBAHalf, false);
            texture.name = "wear_" + key;
            // Works in a float buffer starting at 1, so overlapping marks multiply together;
            // ClampWear bounds each result.
            float[] rgb = new float[size * size * 3];
            for (int i = 0; i < rgb.Length; i++) rgb[i] = 1f;
            // StableHash depends only on the text, so the same id and salt always seed the same
            // pattern. Math.Abs cannot take int.MinValue, hence the swap to 1.
            int seed = StableHash(id) + salt * 97;
            System.Random rng = new System.Random(seed == int.MinValue ? 1 : Math.Abs(seed));
            Action<int, int, float> ink = (x, y, keep) =>
            {
                // Rows outside 0..127 are dropped, while columns wrap around, matching the Repeat
                // wrap mode set below.
                if ((uint) y >= size) return;
                x %= size;
                if (x < 0) x += size;
                int at = (y * size + x) * 3;
                rgb[at] = ClampWear(rgb[at] * keep);
                rgb[at + 1] = ClampWear(rgb[at + 1] * keep);
                rgb[at + 2] = ClampWear(rgb[at + 2] * keep);
            };
            for (int row = 0; row < 3; row++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The top and bottom three rows are darkened to between 0.56 and 0.68 in a
                    // four-step pattern. Example: x 1, row 0, salt 1 gives (13 + 0 + 1) & 3 = 2
                    // and keep 0.68 - 0.08 = 0.60.
                    float keep = 0.68f - 0.12f * ((x * 13 + row + salt) & 3) / 3f;
                    ink(x, row, keep);
                    ink(x, size - 1 - row, keep);
                }
            }
            // Each staff picks its own count, length, strength and width of marks; a keep above 1
            // (Blackmetal, Rime) brightens instead of darkening, up to ClampWear's 1.5.
            switch (id)
            {
                case "BBL_BoIron":
                    Scratches(rng, size, ink, 5, 16, 34, 0.48f, 1);
                    Patches(rng, size, ink, 2, 0.55f, 4);
                    break;
                case "BBL_BoSilver":
                    Scratches(rng, size, ink, 10, 12, 30, 0.58f, 0);
                    break;
                case "BBL_BoBlackmetal":
                    Scratches(rng, size, ink, 6, 10, 24, 1.5f, 0);
                    break;
                case "BBL_BoStorm":
                    Scratches(rng, size, ink, 7, 6, 16, 0.5f, 0);
                    break;
                case "BBL_BoInfernal":
                    Patches(rng, size, ink, 4, 0.45f, 6);
                    Scratches(rng, size, ink, 3, 10, 18, 0.52f, 1);
                    break;
                case "BBL_BoRime":
                    Scratches(rng, size, ink, 4, 8, 18, 1.45f, 0);
                    Patches(rng, size, ink, 2, 0.55f, 3);
                    break;
                default:
                    Scratches(rng, size, ink, 6, 14, 28, 0.5f, 1);
                    Patches(rng, size, ink, 2, 0.58f, 4);
                    break;
            }
            // The buffer becomes opaque pixels, and Apply uploads them to the texture.
            Color[] pixels = new Color[size * size];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color(rgb[i * 3], rgb[i * 3 + 1], rgb[i * 3 + 2], 1f);
            texture.SetPixels(pixels);
            texture.Apply();
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Repeat;
            WearCache[key] = texture;
            return texture;
        }

        private static void Scratches(System.Random rng, int n, Action<int, int, float> ink, int count, int minLen, int maxLen, float keep, int width)
        {
            // Each scratch starts at a random column and, on a 128 map, a row from 8 to 119, runs
            // len steps in one of eight directions and is 2 × width + 1 pixels wide along X; len
            // runs from minLen up to but not including maxLen.
            for (int i = 0; i < count; i++)
            {
                int x = rng.Next(n);
                int y = rng.Next(8, n - 8);
                int len = rng.Next(minLen, maxLen);
                int dx = rng.Next(3) - 1;
                int dy = rng.Next(3) - 1;
                if (dx == 0 && dy == 0) dx = 1;
                for (int s = 0; s < len; s++)
                    for (int w = -width; w <= width; w++)
                        ink(x + dx * s + w, y + dy * s, keep);
            }
        }

        private static void Patches(System.Random rng, int n, Action<int, int, float> ink, int count, float keep, int rad)
        {
            // Each patch is a filled disc of radius rad around a random column and, on a 128 map,
            // a row from 10 to 117.
            for (int i = 0; i < count; i++)
            {
                int cx = rng.Next(n);
                int cy = rng.Next(10, n - 10);
                for (int dy = -rad; dy <= rad; dy++)
                    for (int dx = -rad; dx <= rad; dx++)
                        if (dx * dx + dy * dy <= rad * rad) ink(cx + dx, cy + dy, keep);
            }
        }

        private static float ClampWear(float value)
        {
            // Keeps each channel between 0.4 and 1.5 however many marks overlap.
            if (value < 0.4f) return 0.4f;
            if (value > 1.5f) return 1.5f;
            return value;
        }

        private static int StableHash(string text)
        {
            // Starts at 23 and multiplies by 31 before adding each character; overflow wraps in
            // C#'s default unchecked arithmetic.
            int hash = 23;
            for (int i = 0; i < text.Length; i++) hash = hash * 31 + text[i];
            return hash;
        }

        private static GameObject NewCylinder(string name)
        {
            // The primitive's collider is removed at once, so the cosmetic bands cannot collide or
            // catch hits.
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            if ((object)go == null) return null;
            go.name = name;
            Collider collider = go.GetComponent<Collider>();
            if ((object)collider != null) DestroyNow(collider);
            return go;
        }

        private static void DestroyNow(object obj)
        {
            // DestroyImmediate removes the component within this call, before the cylinder is
            // parented into the staff.
            UnityEngine.Object.DestroyImmediate(obj as UnityEngine.Object);
        }

        private static Material CopyMaterial(Material donor)
        {
            // A separate copy per band, so setting one band's colour leaves the donor and every
            // other band unchanged.
            if ((object)donor == null) return null;
            return new Material(donor);
        }

        private static void SetFloat(Material mat, string name, float value)
        {
            if ((object)mat != null && mat.HasProperty(name)) mat.SetFloat(name, value);
        }

        private static void SetVec(object transform, string prop, float x, float y, float z)
        {
            // Builds the property's value type by reflection and fills x, y and z; a missing or
            // read-only property is ignored.
            PropertyInfo p = transform.GetType().GetProperty(prop);
            if (p == null || !p.CanWrite) return;
            object value = Activator.CreateInstance(p.PropertyType);
            Type t = p.PropertyType;
            t.GetField("x").SetValue(value, x);
            t.GetField("y").SetValue(value, y);
            t.GetField("z").SetValue(value, z);
            p.SetValue(transform, value, null);
        }

        private static void SetRotX(object transform, float degrees)
        {
            // Writes the quaternion for a turn about X directly: x is sin of half the angle and w
            // its cos. For 90°, half is 45° and both are about 0.707.
            PropertyInfo p = transform.GetType().GetProperty("localRotation");
            if (p == null || !p.CanWrite) return;
            object value = Activator.CreateInstance(p.PropertyType);
            Type t = p.PropertyType;
            float half = degrees * 0.5f * 3.1415927f / 180f;
            t.GetField("x").SetValue(value, (float) Math.Sin(half));
            t.GetField("y").SetValue(value, 0f);
            t.GetField("z").SetValue(value, 0f);
            t.GetField("w").SetValue(value, (float) Math.Cos(half));
            p.SetValue(transform, value, null);
        }

        // ---------- game access ----------

        private static object Db()
        {
            Type t = AccessTools.TypeByName("ObjectDB");
            // Reads the static ObjectDB.instance property on every call.
            return AccessTools.Property(t, "instance").GetValue(null, null);
        }

        private static object ZNetScene()
        {
            // The live ZNetScene, or null when the type or its instance is missing.
            Type t = AccessTools.TypeByName("ZNetScene");
            PropertyInfo inst = t == null ? null : AccessTools.Property(t, "instance");
            return inst == null ? null : inst.GetValue(null, null);
        }

        /// <summary>
        /// A prefab by name, from ObjectDB first and then from ZNetScene.
        /// </summary>
        private static GameObject FindPrefab(string name)
        {
            // Lookup order: GetItemPrefab, a case-insensitive scan of m_items, ZNetScene's hash
            // table by stable hash, a case-insensitive scan of its values, then m_prefabs. Null
            // and empty names give null.
            if (string.IsNullOrEmpty(name)) return null;
            Type dbType = AccessTools.TypeByName("ObjectDB");
            object db = dbType == null ? null : AccessTools.Property(dbType, "instance")?.GetValue(null, null);
            if (db != null)
            {
                MethodInfo getItem = AccessTools.Method(dbType, "GetItemPrefab", new[] { typeof(string) });
                GameObject hit = getItem == null ? null : getItem.Invoke(db, new object[] { name }) as GameObject;
                if ((object)hit != null) return hit;
                hit = FindInList(Get(db, "m_items") as IList, name);
                if ((object)hit != null) return hit;
            }
            object scene = ZNetScene();
            if (scene != null)
            {
                IDictionary named = Get(scene, "m_namedPrefabs") as IDictionary;
                if (named != null)
                {
                    object hash = RealHash(name);
                    // A hash hit returns what is stored there, or null when that entry is not a
                    // GameObject, without falling through to the scans below.
                    if (hash != null && named.Contains(hash)) return named[hash] as GameObject;
                    foreach (object value in named.Values)
                    {
                        GameObject go = value as GameObject;
                        if ((object)go != null && string.Equals(go.name, name, StringComparison.OrdinalIgnoreCase)) return go;
                    }
                }
                GameObject listed = FindInList(Get(scene, "m_prefabs") as IList, name);
                if ((object)listed != null) return listed;
            }
            return null;
        }

        private static bool ListHas(IList list, string name)
        {
            // Exact, case-sensitive name match over live Unity objects only; unlike FindInList it
            // accepts any Unity object, recipes included.
            if (list == null || string.IsNullOrEmpty(name)) return false;
            foreach (object o in list)
            {
                UnityEngine.Object u = o as UnityEngine.Object;
                if (Alive(u) && u.name == name) return true;
            }
            return false;
        }

        private static GameObject FindInList(IList list, string name)
        {
            // Case-insensitive name match over GameObjects only; the first hit wins.
            if (list == null) return null;
            foreach (object o in list)
            {
                GameObject go = o as GameObject;
                if ((object)go != null && string.Equals(go.name, name, StringComparison.OrdinalIgnoreCase)) return go;
            }
            return null;
        }

        private static bool ContainsGo(IList list, GameObject go)
        {
            // Reference comparison, so another object with the same name does not count.
            foreach (object o in list)
                if (o == (object)go) return true;
            return false;
        }

        private static void RemoveNamed(IList list, string name)
        {
            // Removes every Unity object with exactly that name, walking backwards so removal
            // keeps indices valid.
            if (list == null) return;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                UnityEngine.Object u = list[i] as UnityEngine.Object;
                if ((object)u != null && u.name == name) list.RemoveAt(i);
            }
        }

        private static object Get(object target, string field)
        {
            // Reads an instance field of any access level by name; a null target or missing field
            // gives null, so chains of Get calls stop quietly at the first gap.
            if (target == null) return null;
            FieldInfo f = target.GetType().GetField(field, Flags);
            return f == null ? null : f.GetValue(target);
        }

        private static void Set(object target, string field, object value)
        {
            // Writes an instance field by name; a null target or missing field is ignored, while a
            // value of the wrong type makes FieldInfo.SetValue throw.
            if (target == null) return;
            FieldInfo f = target.GetType().GetField(field, Flags);
            if (f != null) f.SetValue(target, value);
        }

        // ---------- the new models ----------

        private static ConfigEntry<bool> UseNewModels;

        private static void BindModelConfig(ConfigFile cfg)
        {
            // Read once per staff in MakeOne; the staffs are built once, so a change applies after
            // a restart.
            UseNewModels = cfg.Bind("General", "Use new models", true,
                "Use the hand-painted staff models based on the concept art. Turn off to get the older look back. Only changes how the staffs look. Restart the game after changing it.");
        }

        // The loaded model per staff, and the ones that failed, so a broken
        // resource is reported once and the staff falls back to the plain look.
        private static readonly Dictionary<string, ModelData> Models = new Dictionary<string, ModelData>();
        /// <summary>
        /// Ids whose model failed; LoadModel returns null for them without trying again.
        /// </summary>
        private static readonly HashSet<string> ModelFailed = new HashSet<string>();

        // The smoothness of each staff's painted material.
        private static float GlossFor(string id)
        {
            // Smoothness written to _Glossiness and _GlossMapScale of the painted material; an
            // unknown id gets 0.15.
            switch (id)
            {
                case "BBL_BoWood": return 0.12f;
                case "BBL_BoBronze": return 0.20f;
                case "BBL_BoIron": return 0.15f;
                case "BBL_BoSilver": return 0.22f;
                case "BBL_BoBlackmetal": return 0.27f;
                case "BBL_BoStorm": return 0.14f;
                case "BBL_BoInfernal": return 0.10f;
                case "BBL_BoRime": return 0.20f;
                default: return 0.15f;
            }
        }

        /// <summary>
        /// A file from the plugin's embedded resources, or null when it is
        /// missing or could not be read whole.
        /// </summary>
        private static byte[] ModelResource(string name)
        {
            using (Stream s = typeof(LongBoPlugin).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) return null;
                byte[] data = new byte[s.Length];
                int read = 0;
                // Stream.Read may return fewer bytes than asked, so reading continues until the
                // buffer is full or the stream ends; a short read returns null rather than a
                // truncated file.
                while (read < data.Length)
                {
                    int n = s.Read(data, read, data.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                return read == data.Length ? data : null;
            }
        }

        /// <summary>
        /// One staff's mesh and texture, read from LongBo.Models.&lt;id&gt;.meshbin
        /// and LongBo.Models.&lt;id&gt;.png and kept for the session.
        /// </summary>
        private sealed class ModelData
        {
            /// <summary>
            /// Pos, Nrm and Uv are parallel arrays by vertex, Tri holds vertex indices three per
            /// triangle, Box bounds the positions with its Y size as the model's length, and Tex is
            /// the decoded albedo.
            /// </summary>
            public Vector3[] Pos;
            public Vector3[] Nrm;
            public Vector2[] Uv;
            public int[] Tri;
            public Bounds Box;
            public Texture2D Tex;
        }

        private static ModelData LoadModel(string id)
        {
            ModelData md;
            // A cached model is reused while its texture is alive; a failed id stays failed for
            // the session, and read errors are logged once.
            if (Models.TryGetValue(id, out md) && md != null && md.Tex != null) return md;
            if (ModelFailed.Contains(id)) return null;
            ModelData read = null;
            try
            {
                read = ReadModel(id);
            }
            catch (Exception e)
            {
                Log.LogWarning("The new model for " + id + " could not be read: " + e.Message);
                read = null;
            }
            if (read == null)
            {
                ModelFailed.Add(id);
                return null;
            }
            Models[id] = read;
            return read;
        }

        /// <summary>
        /// Reads the mesh file: "TMB1", the vertex and index counts, then
        /// positions, normals, UVs and 16-bit indices.
        /// </summary>
        private static ModelData ReadModel(string id)
        {
            // Layout: the four bytes TMB1, vertex count and index count as 32-bit integers, then
            // positions (12 bytes each), normals (12), UVs (8) and 16-bit indices.
            byte[] data = ModelResource("LongBo.Models." + id + ".meshbin");
            if (data == null || data.Length < 12 || data[0] != (byte) 'T' || data[1] != (byte) 'M' || data[2] != (byte) 'B' || data[3] != (byte) '1')
            {
                Log.LogWarning("The new model mesh for " + id + " is missing from the plugin.");
                return null;
            }
            int verts = BitConverter.ToInt32(data, 4);
            int indices = BitConverter.ToInt32(data, 8);
            // The file must be exactly the size the counts imply. Example: 100 vertices and 300
            // indices need 12 + 100 × 32 + 300 × 2 = 3812 bytes. Vertices are capped at 65535
            // because indices are 16-bit, and the index count must be a multiple of three.
            if (verts <= 0 || verts > 65535 || indices <= 0 || indices % 3 != 0 || data.Length != 12 + verts * 32 + indices * 2)
            {
                Log.LogWarning("The new model mesh for " + id + " is damaged.");
                return null;
            }
            int at = 12;
            ModelData md = new ModelData
            {
                Pos = new Vector3[verts],
                Nrm = new Vector3[verts],
                Uv = new Vector2[verts],
                Tri = new int[indices]
            };
            // Each block is read in turn, with at advancing by the element size.
            for (int i = 0; i < verts; i++, at += 12)
                md.Pos[i] = new Vector3(BitConverter.ToSingle(data, at), BitConverter.ToSingle(data, at + 4), BitConverter.ToSingle(data, at + 8));
            for (int i = 0; i < verts; i++, at += 12)
                md.Nrm[i] = new Vector3(BitConverter.ToSingle(data, at), BitConverter.ToSingle(data, at + 4), BitConverter.ToSingle(data, at + 8));
            for (int i = 0; i < verts; i++, at += 8)
                md.Uv[i] = new Vector2(BitConverter.ToSingle(data, at), BitConverter.ToSingle(data, at + 4));
            for (int i = 0; i < indices; i++, at += 2)
            {
                int index = BitConverter.ToUInt16(data, at);
                // A single index past the last vertex rejects the whole model.
                if (index >= verts)
                {
                    Log.LogWarning("The new model mesh for " + id + " has a bad index.");
                    return null;
                }
                md.Tri[i] = index;
            }
            // The bounding box is built from the positions; a model shorter than 0.1 on Y is
            // refused, since NewLook divides by that length.
            Vector3 min = md.Pos[0];
            Vector3 max = md.Pos[0];
            for (int i = 1; i < verts; i++)
            {
                min = Vector3.Min(min, md.Pos[i]);
                max = Vector3.Max(max, md.Pos[i]);
            }
            md.Box = new Bounds((min + max) * 0.5f, max - min);
            if (md.Box.size.y < 0.1f)
            {
                Log.LogWarning("The new model mesh for " + id + " has no length.");
                return null;
            }
            byte[] png = ModelResource("LongBo.Models." + id + ".png");
            if (png == null)
            {
                Log.LogWarning("The new model texture for " + id + " is missing from the plugin.");
                return null;
            }
            // No mip maps, point filtering and clamped edges keep the painted pixels sharp; a
            // failed decode or a width under 8 rejects the model.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, png, false) || texture.width < 8)
            {
                UnityEngine.Object.Destroy(texture);
                Log.LogWarning("The new model texture for " + id + " could not be decoded.");
                return null;
            }
            texture.name = "LongBo_" + id + "_albedo";
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.anisoLevel = 0;
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            md.Tex = texture;
            return md;
        }

        /// <summary>
        /// The staff's painted model in place of the atgeir: the mesh is stood
        /// along the shaft, its foot at the butt, and scaled to the shaft's
        /// length. False when the model or its material is not usable.
        /// </summary>
        private static bool NewLook(GameObject clone, BoDef def, ShaftFit fit)
        {
            // Any exception is caught and reported, and false sends MakeOne to Dress.
            try
            {
                ModelData md = LoadModel(def.Id);
                if (md == null || fit == null) return false;
                float modelLen = md.Box.size.y;
                if (modelLen < 0.0001f) return false;

                Material mat = ModelMaterial(fit.Blade, md, def.Id);
                if (mat == null) { Log.LogWarning("The new model for " + def.Name + " has no usable material. Using the plain look."); return false; }

                // Example: a model 2 tall on a 3.774 shaft is scaled by 1.887.
                float scale = fit.Length / modelLen;
                Quaternion rot = Quaternion.FromToRotation(Vector3.up, fit.Axis);
                // The pivot is the centre of the model's bottom face: middle of X and Z, lowest Y.
                // Each vertex is shifted so that point lands on the butt, scaled, and turned so
                // model Y runs along the shaft.
                Vector3 modelCenter = new Vector3(md.Box.center.x, md.Box.min.y, md.Box.center.z);
                int n = md.Pos.Length;
                Vector3[] pos = new Vector3[n];
                Vector3[] nrm = new Vector3[n];
                for (int i = 0; i < n; i++)
                {
                    pos[i] = fit.Butt + rot * ((md.Pos[i] - modelCenter) * scale);
                    // Normals are only rotated; the scale is uniform, so their directions still
                    // match the surface.
                    nrm[i] = (rot * md.Nrm[i]).normalized;
                }
                Mesh mesh = new Mesh();
                mesh.name = "LongBo_" + def.Id;
                mesh.vertices = pos;
                mesh.normals = nrm;
                mesh.uv = md.Uv;
                mesh.triangles = md.Tri;
                // Bounds are recomputed from the moved vertices so culling matches the placed
                // mesh; tangents are recomputed from them as well.
                mesh.RecalculateBounds();
                mesh.RecalculateTangents();
                mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;

                // The atgeir's renderers are hidden only once the new mesh and material are ready,
                // so any earlier failure leaves them for Dress.
                HideOriginal(clone);
                GameObject body = new GameObject("LongBo_Model");
                body.layer = fit.Blade.gameObject.layer;
                body.transform.SetParent(fit.Group, false);
                // The vertices are already in the group's space.
                body.transform.localPosition = Vector3.zero;
                body.transform.localRotation = Quaternion.identity;
                body.transform.localScale = Vector3.one;
                body.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = body.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                // Shadow casting and receiving are copied from the atgeir blade's renderer.
                mr.shadowCastingMode = fit.Blade.shadowCastingMode;
                mr.receiveShadows = fit.Blade.receiveShadows;
                mr.enabled = true;
                return true;
            }
            catch (Exception e)
            {
                Log.LogWarning("The new model for " + def.Name + " failed: " + e.Message + " Using the plain look.");
                return false;
            }
        }

        private static bool LiveIn(GameObject root, Transform t)
        {
            // Walks from t up to root; any object on the way switched off by itself gives false,
            // and reaching root or running out of parents gives true.
            for (; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf) return false;
                if (t.gameObject == root) return true;
            }
            return true;
        }

        private static Mesh MeshOf(Renderer r)
        {
            // Skinned renderers hold their mesh directly, mesh renderers take it from the
            // MeshFilter beside them, and other renderer kinds give null.
            SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
            if ((object)skinned != null) return skinned.sharedMesh;
            if (r is MeshRenderer)
            {
                MeshFilter filter = r.GetComponent<MeshFilter>();
                return filter == null ? null : filter.sharedMesh;
            }
            return null;
        }

        /// <summary>
        /// The renderer's longest extent relative to root, and the mesh axis it
        /// lies on (-1 without a mesh).
        /// </summary>
        private static float ItemLength(Renderer r, Transform root, out int axis)
        {
            // Scales each bounds size by the renderer's scale relative to root and takes the
            // largest, ties going to X before Y before Z. Example: size (0.1, 0.1, 4.3) at scale 1
            // gives axis 2 and length 4.3.
            axis = -1;
            Mesh mesh = MeshOf(r);
            if (mesh == null) return 0f;
            Vector3 rel = RelScale(r.transform, root);
            Vector3 size = mesh.bounds.size;
            float[] lengths = { Math.Abs(size.x * rel.x), Math.Abs(size.y * rel.y), Math.Abs(size.z * rel.z) };
            axis = lengths[0] >= lengths[1] && lengths[0] >= lengths[2] ? 0 : lengths[1] >= lengths[2] ? 1 : 2;
            return lengths[axis];
        }

        private static Vector3 RelScale(Transform t, Transform root)
        {
            // Divides lossy scales component-wise. Example: a renderer at scale 1 under a root at
            // scale 2 gives 0.5 on that axis.
            Vector3 a = t.lossyScale;
            Vector3 b = root.lossyScale;
            return new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
        }

        /// <summary>The longest active mesh renderer under the group, at least 0.3 long.</summary>
        private static Renderer MainRenderer(GameObject clone, Transform group)
        {
            Renderer best = null;
            float bestLen = 0f;
            // Only mesh and skinned renderers under active objects and with a mesh take part; each
            // is measured against the clone root.
            foreach (Renderer r in group.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                if (!LiveIn(clone, r.transform) || MeshOf(r) == null) continue;
                int axis;
                float len = ItemLength(r, clone.transform, out axis);
                if (len > bestLen)
                {
                    bestLen = len;
                    best = r;
                }
            }
            // A longest length under 0.3 means no usable renderer.
            return bestLen >= 0.3f ? best : null;
        }

        private static Material ModelMaterial(Renderer old, ModelData md, string id)
        {
            // Starts from the cleaned atgeir material; one whose shader lacks _MainTex cannot show
            // the painting and is refused. The painted texture goes in with unit scale and no
            // offset.
            Material mat = CleanMaterial(old.sharedMaterial, "LongBo_" + id);
            if (mat == null || !mat.HasProperty("_MainTex")) return null;
            mat.SetTexture("_MainTex", md.Tex);
            mat.SetTextureScale("_MainTex", Vector2.one);
            mat.SetTextureOffset("_MainTex", Vector2.zero);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", GlossFor(id));
            if (mat.HasProperty("_GlossMapScale")) mat.SetFloat("_GlossMapScale", GlossFor(id));
            return mat;
        }

        // ---------- rime frost pulses on hit ----------

        // After a Rime slam, the ice burst pulses a few more times: each pulse
        // hits every enemy inside the ring with frost damage and the chill.
        // Only the local player's own slams start pulses.

        private const string PulseTag = "LongBo RimePulse: ";

        /// <summary>
        /// Set by SetupRimePulses when the Rime staff is built and read by AfterAreaAttack.
        /// </summary>
        private static GameObject RimePulseNova;         // the Rime slam's nova prefab, or null
        private static float RimePulseRadius;            // the ring the pulses reach
        /// <summary>
        /// Count and interval keep these defaults until SetupRimePulses reads the config.
        /// </summary>
        private static int RimePulses = 2;
        private static float RimePulseInterval = 1.46f;
        /// <summary>
        /// Cached fields of the game's Attack, used to read the attacker and the slam's trigger
        /// effects.
        /// </summary>
        private static FieldInfo AttackCharField;        // Attack.m_character
        private static FieldInfo AttackTriggerField;     // Attack.m_triggerEffect
        private static float RimePulseDamage = 5f;       // frost per pulse, before DamageMultiplier
        /// <summary>
        /// Compared with the attacking weapon's m_name to recognise a Rime slam.
        /// </summary>
        private static string RimeItemName;              // the Rime staff's item name
        private static Type CharType;
        private static Type PlayerType;

        private static void SetupRimePulses(BoDef def, object shared, float ringRadius, string novaName)
        {
            // Reads the pulse config into statics: the count is rounded from a float clamped to
            // 0..10, the interval clamped to 0.2..10 seconds, and the damage to 0..200.
            RimeItemName = Get(shared, "m_name") as string;
            RimePulses = Mathf.RoundToInt(Mathf.Clamp(Cfg.Bind(def.Id, "Frost pulses", 2f,
                "After the slam's impact, the ice burst pulses this many more times. Each pulse deals Frost pulse damage and re-applies the frost slow to enemies inside the ring. 0 turns the pulses off. Restart the game after changing.").Value, 0f, 10f));
            RimePulseInterval = Mathf.Clamp(Cfg.Bind(def.Id, "Frost pulse interval", 1.46f,
                "Seconds between frost pulses. 1.46 matches the ice burst's own rings. Restart the game after changing.").Value, 0.2f, 10f);
            ConfigEntry<float> damage = Cfg.Bind(def.Id, "Frost pulse damage", 7.5f,
                "Frost damage dealt by each later pulse, before the enemy's resistances. Also scaled by [General] Damage multiplier. 0 means chill only. Restart the game after changing.");
            // A stored value of exactly 5 is replaced with 7.5, written back to the config and
            // logged.
            if (Math.Abs(damage.Value - 5f) < 0.0001f)
            {
                damage.Value = 7.5f;
                Log.LogInfo(def.Name + ": Frost pulse damage moved from the old default 5 to 7.5.");
            }
            RimePulseDamage = Mathf.Clamp(damage.Value, 0f, 200f);
            RimePulseRadius = ringRadius;
            NovaFx fx;
            // The nova prefab comes from SlamNovas by name; with the nova off or missing it stays
            // null, and AfterAreaAttack then starts no pulses.
            RimePulseNova = novaName != null && SlamNovas.TryGetValue(novaName, out fx) ? fx.Go : null;
            Log.LogInfo(PulseTag + "ready: " + RimePulses + " pulse(s), every " + RimePulseInterval.ToString("0.0#") + " s, ring "
                + ringRadius.ToString("0.0#") + " m, " + RimePulseDamage + " frost, nova "
                + ((object)RimePulseNova == null ? "off" : RimePulseNova.name) + ", item " + RimeItemName + ".");
        }

        private static void PatchRimePulses(Harmony harmony)
        {
            Type attackType = AccessTools.TypeByName("Attack");
            // The needed members are resolved once here; if any is missing, DoAreaAttack is not
            // patched and the Rime slam only chills on impact.
            MethodInfo area = attackType == null ? null : AccessTools.Method(attackType, "DoAreaAttack");
            AttackCharField = attackType == null ? null : AccessTools.Field(attackType, "m_character");
            AttackTriggerField = attackType == null ? null : AccessTools.Field(attackType, "m_triggerEffect");
            if (area == null || AttackCharField == null || AttackTriggerField == null)
            {
                Log.LogWarning("Could not patch the Rime frost pulses. The Rime slam chills on impact only.");
                return;
            }
            harmony.Patch(area, postfix: new HarmonyMethod(AccessTools.Method(typeof(LongBoPlugin), "AfterAreaAttack")));
        }

        [System.Diagnostics.Conditional("LONGBO_TRACE")]
        private static void PulseTrace(string message) { Log.LogInfo(message); }

        /// <summary>
        /// After an area attack that carries the Rime nova (or is made with the
        /// Rime staff), by the local player: starts the later pulses at the
        /// attack's centre.
        /// </summary>
        private static void AfterAreaAttack(object __instance)
        {
            try
            {
                if (__instance == null || AttackTriggerField == null) return;
                // A slam counts when its trigger effects hold the Rime nova or the weapon's item
                // name equals the Rime staff's; a weapon match alone starts nothing unless a nova
                // prefab exists.
                bool novaHit = RimePulseNova != null
                    && HasEffect(AttackTriggerField.GetValue(__instance), RimePulseNova);
                string from = Get(Get(Get(__instance, "m_weapon"), "m_shared"), "m_name") as string;
                bool weaponHit = !string.IsNullOrEmpty(RimeItemName) && from == RimeItemName;
                if (!novaHit && !weaponHit) return;
                if (!novaHit && (object)RimePulseNova == null) return;
                if (RimePulses <= 0) return;
                // The coroutine runs on the plugin object, so that object has to exist and be
                // active and enabled.
                if (PluginInstance == null || !PluginInstance.isActiveAndEnabled) return;
                Component who = AttackCharField.GetValue(__instance) as Component;
                // Only the local player's own attacks start pulses, so each client runs pulses
                // only for its own player.
                if (who == null || !IsLocalPlayer(who)) return;
                MethodInfo nameHashM = RimeChill == null ? null : AccessTools.Method(RimeChill.GetType(), "NameHash");
                // The chill's NameHash goes on every pulse hit; 0 means no chill is carried and
                // only the trace notes it.
                int hash = nameHashM == null ? 0 : (int) nameHashM.Invoke(RimeChill, null);
                if (hash == 0) PulseTrace(PulseTag + "chill hash unresolved.");
                // The attack's centre, from the same fields the attack itself uses.
                Transform wearer = who.transform;
                Transform origin = (AccessTools.Method(__instance.GetType(), "GetAttackOrigin")?.Invoke(__instance, null) as Transform) ?? wearer;
                float height = Get(__instance, "m_attackHeight") is float _h ? _h : 0f;
                float range = Get(__instance, "m_attackRange") is float _r ? _r : 0f;
                float aoffset = Get(__instance, "m_attackOffset") is float _o ? _o : 0f;
                // Centre = attack origin, plus height upward, range forward and offset to the
                // right of the attacker. Example: with the slam's height 0.6 and range 2, it lies
                // 0.6 m above the origin and 2 m ahead.
                Vector3 center = origin.position + Vector3.up * height + wearer.forward * range + wearer.right * aoffset;
                // Pulse damage gets the same clamped global multiplier as the staffs' stats.
                // Example: 7.5 × 1 = 7.5 frost per pulse.
                float dmg = RimePulseDamage * Mathf.Clamp(DamageMultiplier.Value, 0.05f, 10f);
                PluginInstance.StartCoroutine(RimePulseRoutine(who, center, RimePulseRadius, RimePulses, RimePulseInterval, hash, dmg));
            }
            catch (Exception e) { Log.LogWarning(PulseTag + "skipped: " + e); }
        }

        private static bool HasEffect(object list, GameObject prefab)
        {
            // Looks through the effect list's m_effectPrefabs for an entry whose m_prefab is that
            // exact object.
            Array arr = Get(list, "m_effectPrefabs") as Array;
            if (arr == null) return false;
            foreach (object effect in arr)
                if ((object)(Get(effect, "m_prefab") as GameObject) == prefab) return true;
            return false;
        }

        /// <summary>True when this character is this client's own player.</summary>
        private static bool IsLocalPlayer(Component who)
        {
            if (PlayerType == null) PlayerType = AccessTools.TypeByName("Player");
            object local = AccessTools.Field(PlayerType, "m_localPlayer")?.GetValue(null);
            // Reference comparison with Player.m_localPlayer; a destroyed or missing local player
            // never matches.
            return local is Component c && c != null && (object) c == who;
        }

        private static bool CallBool(object target, string method)
        {
            // Invokes a parameterless method and needs a true bool back; a missing method or any
            // other result gives false.
            MethodInfo m = AccessTools.Method(target.GetType(), method, Type.EmptyTypes);
            return m != null && m.Invoke(target, null) is bool b && b;
        }

        /// <summary>
        /// The pulses: after each interval, every living, untamed enemy
        /// character within the ring (less its own radius) and within 3 m of
        /// the ring's height takes a frost hit carrying the chill, with no push
        /// and no stagger.
        /// </summary>
        private static System.Collections.IEnumerator RimePulseRoutine(Component attacker, Vector3 origin,
            float radius, int pulses, float interval, int hash, float damage)
        {
            // Game members are resolved at the start of each routine; if a required one is missing
            // the routine logs and ends before the first pulse.
            if (CharType == null) CharType = AccessTools.TypeByName("Character");
            Type baseAi = AccessTools.TypeByName("BaseAI");
            Type hitType = AccessTools.TypeByName("HitData");
            MethodInfo inRange = AccessTools.Method(CharType, "GetCharactersInRange");
            MethodInfo isEnemy = baseAi == null ? null : AccessTools.Method(baseAi, "IsEnemy", new[] { CharType, CharType });
            MethodInfo damageM = AccessTools.Method(CharType, "Damage", new[] { hitType });
            MethodInfo setAttacker = hitType == null ? null : AccessTools.Method(hitType, "SetAttacker", new[] { CharType });
            MethodInfo getRadius = AccessTools.Method(CharType, "GetRadius", Type.EmptyTypes);
            MethodInfo getCenter = AccessTools.Method(CharType, "GetCenterPoint", Type.EmptyTypes);
            FieldInfo dmgField = hitType == null ? null : AccessTools.Field(hitType, "m_damage");
            if (inRange == null || isEnemy == null || damageM == null || setAttacker == null || dmgField == null)
            {
                Log.LogWarning(PulseTag + "game methods not found (range " + (inRange != null) + ", enemy " + (isEnemy != null) + ", damage " + (damageM != null) + ", attacker " + (setAttacker != null) + ", damage field " + (dmgField != null) + "). Pulses off.");
                yield break;
            }
            // A List of the game's Character type, reused and cleared every pulse, since
            // GetCharactersInRange fills a list of that type.
            IList found = (IList) Activator.CreateInstance(typeof(List<>).MakeGenericType(CharType));
            for (int p = 0; p < pulses; p++)
            {
                // Each pulse waits first, so the first comes one interval after the slam. Example:
                // 2 pulses at 1.46 s land at 1.46 s and 2.92 s.
                yield return new WaitForSeconds(interval);
                // The routine stops once the attacker is gone, no longer the local player, or
                // dead.
                if (attacker == null || !IsLocalPlayer(attacker) || CallBool(attacker, "IsDead")) yield break;
                found.Clear();
                // Gathered with 4 m to spare; the exact ring test below subtracts each target's
                // own radius.
                inRange.Invoke(null, new object[] { origin, radius + 4f, found });
                foreach (object o in found)
                {
                    if (!(o is Component target) || target == null) continue;
                    string who = target.name.Replace("(Clone)", "");
                    string skip = null;
                    Vector3 delta = target.transform.position - origin;
                    float dy = delta.y;
                    delta.y = 0f;
                    float width = getRadius?.Invoke(o, null) is float rw ? rw : 0.5f;
                    // Reach is the flat distance less the target's radius, 0.5 when unknown.
                    // Example: with a 3.5 ring, a target 4 m away with radius 0.6 has reach 3.4
                    // and is hit; a target more than 3 m above or below the centre is not.
                    float reach = delta.magnitude - width;
                    // Skips the attacker, the dead, players, tamed creatures and anything
                    // BaseAI.IsEnemy does not call an enemy of the attacker.
                    if (target == attacker) skip = "attacker";
                    else if (CallBool(o, "IsDead")) skip = "dead";
                    else if (CallBool(o, "IsPlayer")) skip = "player";
                    else if (CallBool(o, "IsTamed")) skip = "tame";
                    else
                    {
                        bool enemy = isEnemy.Invoke(null, new object[] { attacker, o }) is bool b && b;
                        if (!enemy) skip = "not an enemy";
                        else if (reach > radius || Mathf.Abs(dy) > 3f) skip = "outside the ring (" + Mathf.Max(0f, reach).ToString("0.0") + " m)";
                    }
                    if (skip != null)
                    {
                        PulseTrace(PulseTag + "  " + who + ": " + skip);
                        continue;
                    }
                    try
                    {
                        // A fresh hit carries only frost damage; its damage value is read, the
                        // frost field written through reflection, and the value stored back.
                        object hit = Activator.CreateInstance(hitType);
                        object dmg = dmgField.GetValue(hit);
                        AccessTools.Field(dmg.GetType(), "m_frost").SetValue(dmg, damage);
                        dmgField.SetValue(hit, dmg);
                        Vector3 center = getCenter?.Invoke(o, null) is Vector3 cp ? cp : target.transform.position;
                        Set(hit, "m_point", center);
                        // Direction points away from the centre on the flat; a target right at the
                        // centre uses the attacker's forward.
                        Set(hit, "m_dir", delta.sqrMagnitude > 0.0001f ? delta.normalized : attacker.transform.forward);
                        // No push and no stagger, so a pulse only deals its frost and carries the
                        // chill.
                        Set(hit, "m_pushForce", 0f);
                        Set(hit, "m_staggerMultiplier", 0f);
                        Set(hit, "m_statusEffectHash", hash);
                        FieldInfo skillF = AccessTools.Field(hitType, "m_skill");
                        if (skillF != null) skillF.SetValue(hit, Enum.ToObject(skillF.FieldType, 0));
                        // The attacker is recorded on the hit before Character.Damage applies it;
                        // a failing target is logged and the rest are still hit.
                        setAttacker.Invoke(hit, new object[] { attacker });
                        damageM.Invoke(o, new object[] { hit });
                        PulseTrace(PulseTag + "  " + who + ": hit, " + damage.ToString("0.0") + " frost + chill " + Mathf.Max(0f, reach).ToString("0.0") + " m");
                    }
                    catch (Exception e)
                    {
                        Log.LogWarning(PulseTag + "  " + who + ": hit failed: " + e.Message);
                    }
                }
            }
        }

        // ---------- Storm, Infernal and Rime: a ground slam nova ----------

        // These staffs' secondary attack is a copy of a vanilla sledge's slam.
        // A burst built from a clone of a vanilla effect prefab, scaled to the
        // slam's radius, is added to the slam's trigger effects.

        private sealed class SlamSpec
        {
            /// <summary>
            /// Radius in metres and Stamina as the slam's cost; Damage, Force and Stagger are
            /// multipliers. NovaSources are tried in order, each paired with the ring it shows at
            /// scale 1 in NovaSourceRadius at the same index.
            /// </summary>
            public float Radius, Stamina, Damage, Force, Stagger;
            public string Element, NovaName;
            public string[] NovaSources;
            public float[] NovaSourceRadius;   // the ring each source effect has at scale 1
            public string NovaSound;
        }

        /// <summary>The built slam novas, by nova name.</summary>
        private static readonly Dictionary<string, NovaFx> SlamNovas
            = new Dictionary<string, NovaFx>();

        /// <summary>A built slam nova: its prefab, its radius and what it was made from.</summary>
        private sealed class NovaFx
        {
            public GameObject Go;
            /// <summary>
            /// The radius the nova was built for; BuildNova rebuilds when asked for a different
            /// one.
            /// </summary>
            public float Radius;
            public string From;
        }

        /// <summary>
        /// Sledges whose primary attack is copied as the slam, tried in order.
        /// </summary>
        private static readonly string[] SlamDonors =
        {
            "SledgeStagbreaker", "SledgeIron"
        };

        /// <summary>
        /// Only Storm, Infernal and Rime have an entry; ApplySlam leaves other staffs' secondary
        /// attack unchanged.
        /// </summary>
        private static readonly Dictionary<string, SlamSpec> SlamSpecs =
            new Dictionary<string, SlamSpec>
        {
            { "BBL_BoStorm", new SlamSpec
            {
                Radius = 3f, Stamina = 28f, Damage = 0.9f, Force = 4.41f, Stagger = 2f,
                Element = "lightning", NovaName = "BBL_fx_StormSlamNova",
                NovaSources = new[] { "fx_eikthyr_stomp", "fx_lightningweapon_hit" },
                NovaSourceRadius = new[] { 7f, 1f },
                NovaSound = "sfx_weapons_lightning_impact"
            } },
            { "BBL_BoInfernal", new SlamSpec
            {
                Radius = 3.25f, Stamina = 30f, Damage = 0.9f, Force = 4f, Stagger = 2f,
                Element = "fire", NovaName = "BBL_fx_InfernalSlamNova",
                NovaSources = new[] { "fx_fireskeleton_nova", "fx_fireball_staff_explosion" },
                NovaSourceRadius = new[] { 4.5f, 3f },
                NovaSound = "sfx_imp_fireball_explode"
            } },
            { "BBL_BoRime", new SlamSpec
            {
                Radius = 3.5f, Stamina = 30f, Damage = 0.9f, Force = 3.75f, Stagger = 2f,
                Element = "frost", NovaName = "BBL_fx_RimeSlamNova",
                NovaSources = new[] { "fx_fenring_icenova", "fx_iceshard_hit" },
                NovaSourceRadius = new[] { 7.5f, 1f },
                NovaSound = null
            } }
        };

        /// <summary>
        /// Appends the nova, and the named sound prefab when found, to the slam's trigger effects,
        /// then registers networked novas. The returned text is for the log: source and factor,
        /// missing or failed.
        /// </summary>
        private static string AddNova(object slam, SlamSpec spec, float radius)
        {
            try
            {
                NovaFx fx = BuildNova(spec, radius);
                if (fx == null)
                {
                    Log.LogWarning("No vanilla " + spec.Element + " effect was found for the slam nova. The slam still works, without the burst.");
                    return "missing";
                }
                AppendEffect(Get(slam, "m_triggerEffect"), fx.Go);
                GameObject sound = string.IsNullOrEmpty(spec.NovaSound) ? null : FindAnyPrefab(spec.NovaSound);
                if ((object)sound != null) AppendEffect(Get(slam, "m_triggerEffect"), sound);
                RegisterNova();
                return fx.From + ((object)sound != null ? " + " + spec.NovaSound : "");
            }
            catch (Exception e)
            {
                Log.LogWarning("The " + spec.Element + " slam nova could not be added: " + e.Message);
                return "failed";
            }
        }

        /// <summary>
        /// A clone of the first source effect found, with colliders, AoEs,
        /// projectiles, spawn abilities and destructibles removed, its
        /// particles scaled by hierarchy and started on impact, and scaled to
        /// the given radius.
        /// </summary>
        private static NovaFx BuildNova(SlamSpec spec, float radius)
        {
            // A cached nova of the same radius is reused; another cached one is destroyed only
            // once a new source is found, so a failed search keeps it.
            NovaFx known;
            if (SlamNovas.TryGetValue(spec.NovaName, out known) && known.Radius == radius && (object)known.Go != null) return known;
            for (int i = 0; i < spec.NovaSources.Length; i++)
            {
                GameObject source = FindAnyPrefab(spec.NovaSources[i]);
                if ((object)source == null) continue;
                if (known != null && (object)known.Go != null) UnityEngine.Object.Destroy(known.Go);
                GameObject nova = CloneInactive(source, spec.NovaName);
                foreach (Component c in nova.GetComponentsInChildren<Component>(true))
                {
                    if (c == null) continue;
                    string typeName = c.GetType().Name;
                    // Gameplay parts are stripped by type name so the burst is visual only:
                    // colliders and area, projectile, spawn and destructible components.
                    // DestroyImmediate removes them before the nova is used as a prefab.
                    if (c is Collider || typeName == "Aoe" || typeName == "Projectile" || typeName == "SpawnAbility" || typeName == "Destructible")
                        UnityEngine.Object.DestroyImmediate(c);
                }
                foreach (ParticleSystem ps in nova.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = ps.main;
                    // Hierarchy scaling makes the particles follow the transform scale set below.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                string delay = StartOnImpact(nova);
                ParkPrefab(nova);
                // Example: Rime's 3.5 m with nova size 1 over fx_fenring_icenova's 7.5 m ring
                // gives a factor of about 0.47; Storm's 3 m over 7 m about 0.43.
                float factor = radius / spec.NovaSourceRadius[i];
                nova.transform.localScale = nova.transform.localScale * factor;
                NovaFx fx = new NovaFx { Go = nova, Radius = radius, From = spec.NovaSources[i] + " x" + factor.ToString("0.00") + delay };
                SlamNovas[spec.NovaName] = fx;
                return fx;
            }
            return null;
        }

        /// <summary>
        /// Removes the effect's shared start delay from its particles and
        /// sounds, and shortens slow light fade-ins, so it plays on impact.
        /// </summary>
        private static string StartOnImpact(GameObject go)
        {
            // lead is the smallest start delay across the particle systems, taking the lower
            // constant for two-constant delays; it is subtracted from every delay, floored at 0.
            // Example: delays 0.4 and 0.6 become 0 and 0.2. No systems or a negative minimum leave
            // lead at 0.
            ParticleSystem[] systems = go.GetComponentsInChildren<ParticleSystem>(true);
            float lead = float.MaxValue;
            foreach (ParticleSystem ps in systems)
            {
                ParticleSystem.MinMaxCurve d = ps.main.startDelay;
                float v = d.mode == ParticleSystemCurveMode.TwoConstants ? d.constantMin : d.constant;
                lead = Mathf.Min(lead, v);
            }
            if (systems.Length == 0 || lead == float.MaxValue || lead < 0f) lead = 0f;
            if (lead > 0f)
            {
                foreach (ParticleSystem ps in systems)
                {
                    ParticleSystem.MainModule main = ps.main;
                    ParticleSystem.MinMaxCurve d = main.startDelay;
                    if (d.mode == ParticleSystemCurveMode.TwoConstants)
                        main.startDelay = new ParticleSystem.MinMaxCurve(Mathf.Max(0f, d.constantMin - lead), Mathf.Max(0f, d.constantMax - lead));
                    else
                        main.startDelay = new ParticleSystem.MinMaxCurve(Mathf.Max(0f, d.constant - lead));
                }
            }
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                string typeName = c.GetType().Name;
                // ZSFX sound delays are pulled forward by the same lead; LightFlicker fade-ins
                // longer than 0.1 s are cut to 0.1 s.
                if (typeName == "ZSFX")
                {
                    float min = Get(c, "m_minDelay") is float lo ? lo : 0f;
                    float max = Get(c, "m_maxDelay") is float hi ? hi : 0f;
                    Set(c, "m_minDelay", Mathf.Max(0f, min - lead));
                    Set(c, "m_maxDelay", Mathf.Max(0f, max - lead));
                }
                else if (typeName == "LightFlicker" && Get(c, "m_fadeInDuration") is float fade && fade > 0.1f)
                {
                    Set(c, "m_fadeInDuration", 0.1f);
                }
            }
            return lead > 0f ? ", delay " + lead.ToString("0.0#") + " s removed" : "";
        }

        private static void AppendEffect(object list, GameObject prefab)
        {
            // The effect array is replaced by a copy one entry longer; a prefab already present is
            // not added again. The new entry is enabled with m_variant -1.
            if (list == null || (object)prefab == null) return;
            FieldInfo f = list.GetType().GetField("m_effectPrefabs", Flags);
            if (f == null) return;
            Type dataType = f.FieldType.GetElementType();
            Array old = f.GetValue(list) as Array;
            int n = old == null ? 0 : old.Length;
            for (int i = 0; i < n; i++)
                if ((object)(Get(old.GetValue(i), "m_prefab") as GameObject) == prefab) return;
            Array grown = Array.CreateInstance(dataType, n + 1);
            if (old != null) Array.Copy(old, grown, n);
            object entry = Activator.CreateInstance(dataType);
            Set(entry, "m_prefab", prefab);
            Set(entry, "m_enabled", true);
            Set(entry, "m_variant", -1);
            grown.SetValue(entry, n);
            f.SetValue(list, grown);
        }

        /// <summary>
        /// Adds the novas that carry a ZNetView to ZNetScene's spawn lists,
        /// never replacing a different prefab under the same hash.
        /// </summary>
        private static void RegisterNova()
        {
            // Only novas carrying a ZNetView are added, with the same clash rule as the staffs;
            // the others stay out of the spawn lists.
            Type netViewType = AccessTools.TypeByName("ZNetView");
            object scene = ZNetScene();
            if (netViewType == null || scene == null) return;
            foreach (NovaFx fx in SlamNovas.Values)
            {
                GameObject go = fx.Go;
                if ((object)go == null || go.GetComponent(netViewType) == null) continue;
                IList prefabs = Get(scene, "m_prefabs") as IList;
                if (prefabs != null && !ContainsGo(prefabs, go)) prefabs.Add(go);
                IDictionary named = Get(scene, "m_namedPrefabs") as IDictionary;
                if (named == null) continue;
                object hash = RealHash(go.name);
                if (hash == null) continue;
                GameObject taken = named.Contains(hash) ? named[hash] as GameObject : null;
                if ((object)taken != null && (object)taken != go && taken.name != go.name)
                    Log.LogError("Refusing to replace " + taken.name + " with " + go.name + ".");
                else
                    named[hash] = go;
            }
        }

        private static GameObject FindAnyPrefab(string name)
        {
            // Falls back to every loaded GameObject: a root object outside any valid scene is a
            // loaded asset rather than a scene instance, and the first exact name match is
            // returned.
            GameObject found = FindPrefab(name);
            if ((object)found != null) return found;
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if ((object)go != null && go.name == name && (object)go.transform.parent == null && !go.scene.IsValid()) return go;
            }
            return null;
        }

        /// <summary>
        /// Replaces the secondary attack with a copy of a vanilla sledge's
        /// slam, sized and scaled from the config, with its nova.
        /// </summary>
        private static void ApplySlam(object shared, BoDef def)
        {
            SlamSpec spec;
            if (shared == null || def == null || !SlamSpecs.TryGetValue(def.Id, out spec)) return;
            // All slam entries are bound before the enabled check, so they appear in the config
            // even while the slam is off.
            bool enabled = Cfg.Bind(def.Id, "Slam enabled", true,
                "The secondary attack is a sledge-style ground slam instead of the atgeir spin. Off keeps the spin. Restart the game after changing.").Value;
            // Clamps: radius 0.5..10 m, stamina 0..200, damage 0..10, knockback 0..20, nova size
            // 0.1..5, stagger 0..20.
            float radius = Mathf.Clamp(Cfg.Bind(def.Id, "Slam radius", spec.Radius, "Radius of the slam, in metres.").Value, 0.5f, 10f);
            float stamina = Mathf.Clamp(Cfg.Bind(def.Id, "Slam stamina", spec.Stamina, "Stamina cost of the slam.").Value, 0f, 200f);
            float damage = Mathf.Clamp(Cfg.Bind(def.Id, "Slam damage multiplier", spec.Damage,
                "Slam damage as a share of the staff's normal hit (blunt, pierce and " + spec.Element + ").").Value, 0f, 10f);
            // The description shows the resulting knockback. Example: Storm's 75 × 4.41 ≈ 331.
            ConfigEntry<float> forceEntry = Cfg.Bind(def.Id, "Slam knockback multiplier", spec.Force,
                "Multiplies the staff's knockback (" + def.Knockback + ") for the slam. " + spec.Force + " gives about " + Mathf.RoundToInt(def.Knockback * spec.Force) + ".");
            // For the Storm staff a stored value of exactly 1.47 is replaced with the spec's 4.41
            // and written back.
            if (def.Id == "BBL_BoStorm" && Math.Abs(forceEntry.Value - 1.47f) < 0.0001f)
            {
                forceEntry.Value = spec.Force;
                Log.LogInfo(def.Name + ": Slam knockback multiplier moved from the old default 1.47 to " + spec.Force + ".");
            }
            float force = Mathf.Clamp(forceEntry.Value, 0f, 20f);
            bool nova = Cfg.Bind(def.Id, "Slam nova effect", true,
                "A burst of " + spec.Element + " on the slam's impact, sized to Slam radius. Visual and sound only (on Rime Bō it also carries the frost pulses). Restart the game after changing.").Value;
            float novaSize = Mathf.Clamp(Cfg.Bind(def.Id, "Slam nova size", 1f,
                "Extra size factor for the " + spec.Element + " burst, on top of Slam radius. Restart the game after changing.").Value, 0.1f, 5f);
            float stagger = Mathf.Clamp(Cfg.Bind(def.Id, "Slam stagger multiplier", spec.Stagger, "Stagger multiplier for the slam.").Value, 0f, 20f);
            if (!enabled) return;

            object donorAttack = null;
            string donorName = null;
            Type dropType = AccessTools.TypeByName("ItemDrop");
            // The donor is the first sledge whose item data has a primary attack.
            foreach (string name in SlamDonors)
            {
                GameObject go = FindPrefab(name);
                Component drop = (object)go != null && dropType != null ? go.GetComponent(dropType) : null;
                object attack = Get(Get(Get(drop, "m_itemData"), "m_shared"), "m_attack");
                if (attack != null)
                {
                    donorAttack = attack;
                    donorName = name;
                    break;
                }
            }
            if (donorAttack == null)
            {
                Log.LogWarning(def.Name + ": no vanilla sledge (SledgeStagbreaker or SledgeIron) was found, so the secondary stays the atgeir spin.");
                return;
            }
            MethodInfo cloneM = donorAttack.GetType().GetMethod("Clone", Flags, null, Type.EmptyTypes, null);
            MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
            // Copied with the attack's own Clone if it has one, otherwise MemberwiseClone; a
            // result that is the original object is refused, so the sledge is never edited.
            object slam = cloneM != null ? cloneM.Invoke(donorAttack, null) : memberwise.Invoke(donorAttack, null);
            if (slam == null || slam == donorAttack)
            {
                Log.LogWarning(def.Name + ": the sledge attack could not be copied, so the secondary stays the atgeir spin.");
                return;
            }
            // Own copies of the effect lists, so the sledge's are never changed.
            foreach (FieldInfo f in slam.GetType().GetFields(Flags))
            {
                // Both copies are shallow, so each EffectList is copied as well; AppendEffect then
                // swaps the array on the copy while the sledge's list keeps its own.
                if (f.FieldType.Name != "EffectList") continue;
                object effects = f.GetValue(slam);
                if (effects != null) f.SetValue(slam, memberwise.Invoke(effects, null));
            }
            Type attackType = slam.GetType();
            FieldInfo kind = attackType.GetField("m_attackType");
            // The attack type is set to Area; the animation defaults to swing_sledge when the
            // donor has none.
            if (kind != null) kind.SetValue(slam, Enum.Parse(kind.FieldType, "Area"));
            if (string.IsNullOrEmpty(Get(slam, "m_attackAnimation") as string)) Set(slam, "m_attackAnimation", "swing_sledge");
            // Ray width carries the slam radius; range 2 and height 0.6 place the centre, which
            // AfterAreaAttack recomputes the same way for the pulses.
            Set(slam, "m_attackRayWidth", radius);
            Set(slam, "m_attackRange", 2f);
            Set(slam, "m_attackHeight", 0.6f);
            Set(slam, "m_attackStamina", stamina);
            Set(slam, "m_damageMultiplier", damage);
            Set(slam, "m_forceMultiplier", force);
            Set(slam, "m_staggerMultiplier", stagger);
            Set(slam, "m_hitTerrain", true);
            // The nova is sized to radius × nova size; Rime's pulses use the same ring and, with
            // the nova on, its name.
            string novaNote = nova ? AddNova(slam, spec, radius * novaSize) : "off";
            if (def.Id == "BBL_BoRime") SetupRimePulses(def, shared, radius * novaSize, nova ? spec.NovaName : null);
            Set(shared, "m_secondaryAttack", slam);
            Log.LogInfo(def.Name + ": secondary attack is now a ground slam copied from " + donorName
                + " (anim " + Get(slam, "m_attackAnimation") + ", radius " + radius + " m, stamina " + stamina
                + ", damage x" + damage + ", knockback x" + force + ", stagger x" + stagger + ", nova " + novaNote + ").");
        }

        private sealed class ShaftFit
        {
            public Transform Group;
            public Renderer Blade;
            public Vector3 Butt, Top;   // in the group's local space
            public bool Known;          // true when measured on the bronze atgeir's own mesh

            /// <summary>
            /// Length and Axis are computed from Butt and Top on every read. Example: butt
            /// (0,0,1.774) and top (0,0,-2) give length 3.774 and axis (0,0,-1).
            /// </summary>
            public float Length { get { return (Top - Butt).magnitude; } }
            public Vector3 Axis { get { return (Top - Butt).normalized; } }
        }

        private class Req
        {
            /// <summary>
            /// Item is a prefab name that ResolveItem may swap; Amount and PerLevel go into the
            /// requirement's m_amount and m_amountPerLevel.
            /// </summary>
            public string Item; public int Amount, PerLevel;
            public Req(string item, int amount, int perLevel)
            { Item = item; Amount = amount; PerLevel = perLevel; }
        }

        private class BoDef
        {
            /// <summary>
            /// Group is compared with dragon to pick forges; Extra selects the elemental field
            /// through ExtraField and the hit status through ApplyHitStatus.
            /// </summary>
            public string Id, Name, Description, Group, Extra;
            public int MinLevel;
            public float Blunt, BluntPer, Pierce, PiercePer;
            public float Stamina, Durability, DurabilityPer, Block, Knockback, Weight;
            public Color Tint;
            public bool UseTint;
            public float ExtraAmt, ExtraPer;
            public Req[] Reqs;
        }

        private class Made
        {
            public GameObject Prefab;
            /// <summary>
            /// Recipe is typed object because the Recipe class is only reached by reflection; Def
            /// ties the built objects back to their definition for rebuilding and forge grouping.
            /// </summary>
            public object Recipe;
            public BoDef Def;
        }
    }
}
