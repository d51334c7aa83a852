// Stand-in for the game, written for this project from the plug-in's calls: attacks, characters and
// the local player, the enemy rule and the crafting panel.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public float m_attackRayWidth;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackOffset;
    public float m_attackStamina = 20f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_hitTerrain = true;
    public EffectList m_triggerEffect = new EffectList();
    [NonSerialized] public Character m_character;
    [NonSerialized] public ItemDrop.ItemData m_weapon;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    public Transform GetAttackOrigin()
    {
        return m_character.transform;
    }

    /// <summary>
    /// Hits every other character within the ray width of the centre with the weapon's damages,
    /// push, stagger and attack status, then plays the trigger effects there.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAreaAttack()
    {
        Transform me = m_character.transform;
        Vector3 center = GetAttackOrigin().position + Vector3.up * m_attackHeight + me.forward * m_attackRange + me.right * m_attackOffset;
        ItemDrop.ItemData.SharedData shared = m_weapon.m_shared;
        List<Character> found = new List<Character>();
        Character.GetCharactersInRange(center, m_attackRayWidth, found);
        foreach (Character target in found)
        {
            if (target == m_character) continue;
            HitData hit = new HitData();
            hit.m_damage = shared.m_damages.Scaled(m_damageMultiplier);
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = (target.transform.position - center).normalized;
            hit.m_pushForce = shared.m_attackForce * m_forceMultiplier;
            hit.m_staggerMultiplier = m_staggerMultiplier;
            hit.m_statusEffectHash = shared.m_attackStatusEffect == null ? 0 : shared.m_attackStatusEffect.NameHash();
            hit.SetAttacker(m_character);
            target.Damage(hit);
        }
        m_triggerEffect.Create(center);
    }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters }

    private static readonly List<Character> s_characters = new List<Character>();

    public float m_health = 100f;
    public Faction m_faction = Faction.ForestMonsters;
    public float m_radius = 0.5f;
    public bool m_tamed;
    /// <summary>The burn the last fire hit started, for a host to read.</summary>
    [NonSerialized] public float m_burnDamage;
    [NonSerialized] public List<HitData> m_hits = new List<HitData>();
    [NonSerialized] public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    private void Awake()
    {
        s_characters.Add(this);
    }

    private void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
            if (Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }

    public void Damage(HitData hit)
    {
        // Applies the hit here at once with sender 0, while the game's Character.Damage sends it
        // as a network call to the character's owner.
        RPC_Damage(0L, hit);
    }

    /// <summary>Takes the hit: health, a burn from its fire, and its status effect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        m_hits.Add(hit);
        m_health -= hit.m_damage.GetTotalDamage();
        if (hit.m_damage.m_fire > 0f) AddFireDamage(hit.m_damage.m_fire);
        if (hit.m_statusEffectHash == 0 || ObjectDB.instance == null) return;
        foreach (StatusEffect se in ObjectDB.instance.m_StatusEffects)
            if (se != null && se.NameHash() == hit.m_statusEffectHash) m_statusEffects.Add(se);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddFireDamage(float damage)
    {
        m_burnDamage = damage;
    }

    public float GetRadius() { return m_radius; }
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up * m_radius; }
    public bool IsDead() { return m_health <= 0f; }
    public virtual bool IsPlayer() { return false; }
    public bool IsTamed() { return m_tamed; }
}

public class Player : Character
{
    public static Player m_localPlayer;

    [NonSerialized] public CraftingStation m_currentStation;
    [NonSerialized] public HashSet<string> m_knownStations = new HashSet<string>();
    [NonSerialized] public HashSet<string> m_knownMaterial = new HashSet<string>();

    public override bool IsPlayer() { return true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCraftingStation(CraftingStation station)
    {
        m_currentStation = station;
    }
}

public static class BaseAI
{
    public static bool IsEnemy(Character a, Character b)
    {
        return a.m_faction != b.m_faction;
    }
}

public class InventoryGui : MonoBehaviour
{
    /// <summary>What the last panel update listed.</summary>
    [NonSerialized] public List<Recipe> m_availableRecipes = new List<Recipe>();

    /// <summary>
    /// Lists the recipes the local player can craft at its current station: the recipe's station
    /// bears that station's name, and the player knows the station and every material.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCraftingPanel()
    {
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        if (player == null || player.m_currentStation == null || ObjectDB.instance == null) return;
        string station = player.m_currentStation.m_name;
        if (!player.m_knownStations.Contains(station)) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (!recipe.m_enabled || recipe.m_craftingStation == null || recipe.m_craftingStation.m_name != station) continue;
            bool known = true;
            foreach (Piece.Requirement req in recipe.m_resources)
                if (req.m_resItem == null || !player.m_knownMaterial.Contains(req.m_resItem.m_itemData.m_shared.m_name)) known = false;
            if (known) m_availableRecipes.Add(recipe);
        }
    }
}
