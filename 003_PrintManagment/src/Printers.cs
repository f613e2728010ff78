/*
 * Root "printers" element for XML serialization, writing each PrinterData as a "printer" element.
 * The list is created once and exposed without a setter, so deserialization adds to it.
 */
namespace PrintManagment
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    [XmlRoot("printers")]
    public class Printers
    {
        private List<PrinterData> _printerDataList = new List<PrinterData>();

        [XmlElement("printer")]
        public List<PrinterData> PrinterDataList
        {
            get
            {
                return this._printerDataList;
            }
        }
    }
}
