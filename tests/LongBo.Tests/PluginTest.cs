using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LongBo.Example;
using UnityEngine;
using static LongBo.Example.StockWorld;
using Xunit;

// The plug-in keeps its state for the whole process, as it does in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LongBo.Tests
{
    /// <summary>
    /// Each test gets a fresh stock world and config file, a new plug-in instance loaded as the
    /// example loads it, and the staffs' prefabs destroyed so the next pass builds them anew.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        protected const string ConfigPath = "BepInEx/config/dev.longbo.polearms.cfg";
        protected static readonly string[] Ids = StockWorld.StaffIds;

        protected readonly StockWorld World = new StockWorld();
        protected readonly StringWriter Log = new StringWriter();
        private readonly TextWriter console = Console.Out;
        private readonly List<GameObject> managers = new List<GameObject>();

        protected PluginTest()
        {
            Console.SetOut(Log);
            Restart("");
        }

        /// <summary>Leaves the world, writes the config file and loads a new plug-in instance on it.</summary>
        protected void Restart(string config)
        {
            World.LeaveWorld();
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, config);
            GameObject manager = new GameObject("BepInEx_Manager");
            managers.Add(manager);
            StockWorld.LoadPlugin(manager);
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go != null && go.name.StartsWith("BBL_Bo") && go.transform.parent != null && go.transform.parent.name == "LongBoPrefabs")
                    UnityEngine.Object.Destroy(go);
        }

        protected static ItemDrop.ItemData.SharedData Shared(string id)
        {
            return Staff(id).GetComponent<ItemDrop>().m_itemData.m_shared;
        }

        protected static Recipe RecipeOf(string id)
        {
            return ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_" + id);
        }

        protected Character Enemy(string name, Vector3 at)
        {
            return World.Enemy(name, at);
        }

        public void Dispose()
        {
            World.Dispose();
            foreach (GameObject manager in managers) UnityEngine.Object.Destroy(manager);
            Console.SetOut(console);
        }
    }
}
