// Stand-in for the BepInEx mod loader's library, written for this project.
using System;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigFile Owner;
        internal object BoxedDefault;
        internal object BoxedValue;

        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public Type SettingType { get; internal set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value
        {
            get { return (T)BoxedValue; }
            set
            {
                BoxedValue = value;
                // Saves on every set, and raises no SettingChanged event, unlike BepInEx.
                Owner.Save();
            }
        }
    }
}
