/*
 * An XML-serializable record of one printer, with name, function and driver as attributes and the
 * user list as a "ual" array. IsValid is runtime-only state that serialization skips, and Printers
 * holds a list of these records.
 */
namespace PrintManagment
{
    using ObjectPickerHelper2Lib;
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using TWUIFramework.Forms;

    public class PrinterData
    {
        [XmlAttribute("driver")]
        public string Driver = "";
        [XmlAttribute("function")]
        public string Function = "";
        [XmlAttribute("name")]
        public string Name = "";
        [XmlIgnore]
        public bool IsValid;
        [XmlArray("ual")]
        public List<string> UsersList = new List<string>();

        public PrinterData()
        {
        }

        public PrinterData(string Name, string Function)
        {
            this.Name = Name;
            this.Function = Function;
        }
    }
}
