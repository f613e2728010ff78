namespace lannenor
{
    /// <summary>
    /// Reads values of an INI file such as printers.txt ([Printers] printer = function).
    /// </summary>
    class FlpFile : DaldeRex.IniFile
    {
        public FlpFile(string path) : base(path)
        {
        }

        public string GetValue(string section, string key, string defaultValue)
        {
            return IniReadValue(section, key, defaultValue);
        }
    }
}
