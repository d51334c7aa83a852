// Stand-in for the game, written for this project from the plug-in's calls: items with their shared
// data, hits and damages, recipes, status effects, effect lists and crafting stations.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>
    /// Does nothing in this stub, while the game's ItemDrop does its own setup when it wakes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public float m_durability;
        public int m_quality = 1;
        public GameObject m_dropPrefab;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public string m_dlc = "";
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_attackForce = 30f;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Sprite[] m_icons = new Sprite[0];
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
        }
    }
}

public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public int m_statusEffectHash;
    public Skills.SkillType m_skill;
    public Character m_attacker;

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public DamageTypes Scaled(float factor)
        {
            return new DamageTypes
            {
                m_damage = m_damage * factor, m_blunt = m_blunt * factor, m_slash = m_slash * factor,
                m_pierce = m_pierce * factor, m_chop = m_chop * factor, m_pickaxe = m_pickaxe * factor,
                m_fire = m_fire * factor, m_frost = m_frost * factor, m_lightning = m_lightning * factor,
                m_poison = m_poison * factor, m_spirit = m_spirit * factor
            };
        }
    }
}

public static class Skills
{
    public enum SkillType { None = 0, Swords, Knives, Clubs, Polearms, Spears }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public float m_ttl;

    public int NameHash()
    {
        return name.GetStableHashCode();
    }
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Spawns every enabled effect at the point and returns what was spawned.</summary>
    public GameObject[] Create(Vector3 position)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            // m_variant is never checked here, while the game's Create also skips an effect whose
            // variant differs from the one asked for.
            if (!effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab);
            go.transform.position = position;
            made.Add(go);
        }
        return made.ToArray();
    }

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}
