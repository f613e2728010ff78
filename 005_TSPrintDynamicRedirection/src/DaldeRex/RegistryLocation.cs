using Microsoft.Win32;
namespace DaldeRex
{
    // Internal helper class used for save registry key details
    internal class RegistryLocation
    {
        /// <summary>
        /// Holds a hive, a path and a value name with no validation; any of them may be null or
        /// empty.
        /// </summary>
        private RegistryHive hive;
        private string path;
        private string value;

        internal RegistryLocation(RegistryHive hive, string path, string value)
        {
            this.Hive = hive;
            this.Path = path;
            this.Value = value;
        }

        /// <summary>
        /// lacation in registry
        /// </summary>
        public RegistryHive Hive
        {
            get { return hive; }
            set { hive = value; }
        }

        /// <summary>
        /// registry path
        /// </summary>
        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        /// <summary>
        /// registry value
        /// </summary>
        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }
    }
}
