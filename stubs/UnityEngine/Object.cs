// Stand-in for the Unity engine, written for this project: UnityEngine.Object with its destroyed-object
// rules, Instantiate (deep copy of a GameObject tree or an asset), Destroy and DontDestroyOnLoad.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// A destroyed original throws MissingReferenceException at the Check in Clone and a null one
    /// throws NullReferenceException, where Unity's Instantiate throws ArgumentException for both.
    /// </summary>
    public class Object
    {
        // Every object not yet destroyed, for Resources.FindObjectsOfTypeAll.
        internal static readonly List<Object> Live = new List<Object>();

        [NonSerialized] internal bool destroyed;
        private string m_Name = "";
        public HideFlags hideFlags;

        public Object()
        {
            Live.Add(this);
        }

        /// <summary>Throws once the object is destroyed, as the engine does.</summary>
        public virtual string name
        {
            get { Check(); return m_Name; }
            set { Check(); m_Name = value; }
        }

        internal void Check()
        {
            if (destroyed) throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = (object)a == null || a.destroyed;
            bool bGone = (object)b == null || b.destroyed;
            if (aGone || bGone) return aGone && bGone;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return this == (Object)other;
        }

        public override int GetHashCode()
        {
            return RuntimeHelpers.GetHashCode(this);
        }

        public override string ToString()
        {
            return destroyed ? "null" : m_Name + " (" + GetType().FullName + ")";
        }

        public static void Destroy(Object obj)
        {
            // There is no frame loop, so the object goes at once.
            DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if ((object)obj == null || obj.destroyed) return;
            obj.Dispose();
        }

        /// <summary>Marks the object destroyed; GameObject and Component take their parts with them.</summary>
        internal virtual void Dispose()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // No scene is ever unloaded here.
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Clone(original, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Clone(original, parent);
        }

        private static Object Clone(Object original, Transform parent)
        {
            original.Check();
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject go = original as GameObject;
            if ((object)go == null)
            {
                // An asset such as a ScriptableObject: its fields are copied.
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.m_Name = original.m_Name + "(Clone)";
                return copy;
            }
            GameObject root = Shell(go, map);
            foreach (KeyValuePair<object, object> pair in map)
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            root.m_Name = go.m_Name + "(Clone)";
            if ((object)parent != null) root.transform.Attach(parent);
            GameObject.Wake(root);
            return root;
        }

        // The GameObjects and empty components of the copy, recorded in map against their originals.
        private static GameObject Shell(GameObject original, Dictionary<object, object> map)
        {
            GameObject copy = new GameObject(original.m_Name);
            copy.active = original.active;
            copy.layer = original.layer;
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (Component c in original.components)
            {
                if (c is Transform) continue;
                Component made = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(made);
                map[c] = made;
            }
            for (int i = 0; i < original.transform.childCount; i++)
                Shell(original.transform.GetChild(i).gameObject, map).transform.Attach(copy.transform);
            return copy;
        }

        /// <summary>
        /// Copies every serialized field as the engine does: values, strings, arrays, lists and
        /// [Serializable] classes are copied, references into the cloned tree point at the clones,
        /// and other objects are kept.
        /// </summary>
        internal static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Private fields are copied unless marked [NonSerialized], with or without
                    // [SerializeField], and objects such as dictionaries are shared with the
                    // original; Unity's Instantiate copies only the fields it serializes and
                    // leaves the others at their initial values.
                    if (f.IsNotSerialized) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            object mapped;
            if (value is Object) return map.TryGetValue(value, out mapped) ? mapped : value;
            Type t = value.GetType();
            if (t.IsValueType || value is string) return value;
            Array array = value as Array;
            if (array != null)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)value) copy.Add(CopyValue(item, map));
                return copy;
            }
            if ((t.Attributes & TypeAttributes.Serializable) != 0 && t.Assembly != typeof(object).Assembly)
            {
                object copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
                CopyFields(value, copy, map);
                return copy;
            }
            return value;
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object o in Object.Live)
                if (o is T t) found.Add(t);
            return found.ToArray();
        }
    }
}
