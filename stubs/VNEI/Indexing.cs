// Stand-in for the VNEI mod's indexer, written for this project: IndexAll records the names of the
// items that ObjectDB lists, where a host can read them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace VNEI.Logic
{
    public static class Indexing
    {
        public static readonly List<string> Indexed = new List<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void IndexAll()
        {
            Indexed.Clear();
            if (ObjectDB.instance == null) return;
            foreach (GameObject item in ObjectDB.instance.m_items)
                Indexed.Add(item.name);
        }
    }
}
