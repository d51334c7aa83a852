// Stand-in for the game, written for this project from the plug-in's calls: the item database, the
// spawn table, the network object with its world, and the game's stable string hash.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Item database, spawn table and network object, each set as its static instance in Awake and
/// cleared on destroy only while still current; the database and the spawn table key prefabs by the
/// stable hash of their names.
/// </summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    [NonSerialized] public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    public GameObject GetItemPrefab(string name)
    {
        GameObject item;
        return m_itemByHash.TryGetValue(name.GetStableHashCode(), out item) ? item : null;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    public List<GameObject> m_prefabs = new List<GameObject>();
    [NonSerialized] public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class World
{
    public string m_name;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }

    [NonSerialized] public World m_world;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public string GetWorldName()
    {
        return m_world == null ? null : m_world.m_name;
    }

    /// <summary>Closes the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        m_world = null;
    }
}

public static class StringExtensionMethods
{
    /// <summary>A deterministic hash of the text (FNV-1a), the same in every run.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}
