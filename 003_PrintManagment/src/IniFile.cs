namespace IniPdfwriter
{
    /// <summary>
    /// The printers.txt reader and writer under the name this program uses: the DaldeRex IniFile.
    /// </summary>
    class IniFile : DaldeRex.IniFile
    {
        public IniFile(string IniPath) : base(IniPath)
        {
        }
    }
}
