/*
 * Holds one registry location as a mutable record, made up of a hive, a key path and a string
 * value. Only code in the same assembly can create it, and the constructor assigns each field
 * through its public setter.
 */
using Microsoft.Win32;

namespace App.RegistryStorage
{
    internal class RegistryEntry
    {
        private RegistryHive hive;
        private string path;
        private string value;

        /// <summary>
        /// Routing through the setters means the constructor stores the arguments exactly as the
        /// setters would, with no checks on path or value.
        /// </summary>
        internal RegistryEntry(RegistryHive hive, string path, string value)
        {
            SetHive(hive);
            SetPath(path);
            SetValue(value);
        }

        public RegistryHive GetHive()
        {
            return hive;
        }

        public void SetHive(RegistryHive hive)
        {
            this.hive = hive;
        }

        public string GetPath()
        {
            return path;
        }

        public void SetPath(string path)
        {
            this.path = path;
        }

        public string GetValue()
        {
            return value;
        }

        public void SetValue(string value)
        {
            this.value = value;
        }
    }
}
