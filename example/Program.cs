using LongBo.Example; using UnityEngine;
class P { static void Main() { var w = new StockWorld(); var m = new GameObject("BepInEx_Manager"); StockWorld.LoadPlugin(m); w.MakeObjectDB(); System.Console.WriteLine(ObjectDB.instance.m_items.Count); } }
