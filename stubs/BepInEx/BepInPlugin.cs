// Stand-in for the BepInEx mod loader's library, written for this project.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; private set; }
        public DependencyFlags Flags { get; private set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Without [BepInPlugin] this stub falls back to the type's name, where BepInEx throws.
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            string name = info != null ? info.Name : GetType().Name;
            string guid = info != null ? info.GUID : GetType().FullName;
            Logger = new ManualLogSource(name);
            string path = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", guid + ".cfg");
            Config = new ConfigFile(path);
        }

        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }
    }
}
