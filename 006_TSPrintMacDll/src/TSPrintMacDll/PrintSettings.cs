/*
 * Holds the settings of one print job as strings. Print reads FileName, Printer_Action, Tray,
 * Duplex, ColorMode, Title, Collate and Copies and concatenates them verbatim into the payload.
 */
using System.Windows.Forms;

using DaldeRex;

namespace TSPrintMacDll
{
    public class PrintSettings
    {
        string _printer;
        string _fileName;
        string _name; 
        string _tray;
        string _duplex;
        string _colorMode; 
        string _title;
        string _collate;
        string _copies;
        string _printer_action;
        string _mac_file_name_url;

        //Mapping documentation: http://technet2.microsoft.com/windowsserver/en/library/1d6c9c60-bc63-42cd-9f09-f9efd2155eab1033.mspx?mfr=true
        string _resolution;    // 8.1  DEVMODE.dmPrintQuality
        string _scale;               // 8.1 DEVMODE.dmScale
        string _paperLenght;       // 8.1 DEVMODE.dmPaperLength
        public string _paperWidth;       //  8.1 DEVMODE.dmPaperWidth
        public string _pageSize;      // 8.3 DEVMODE.dmPaperSize
        public string _orientation;      // 8.1 DEVMODE.dmOrientation

        public string Printer
        {
            get { return _printer; }
            set { _printer = value; }
        }

        /// <summary>
        /// For most actions this is the path of a local file whose bytes are read and encoded; when
        /// Printer_Action starts with the URL prefix, this text itself goes into the payload.
        /// </summary>
        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        public string DocumentName
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Tray
        {
            get { return _tray; }
            set { _tray = value; }
        }

        public string Duplex
        {
            get { return _duplex; }
            set { _duplex = value; }
        }

        public string ColorMode
        {
            get { return _colorMode; }
            set { _colorMode = value; }
        }

        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        /// <summary>
        /// Collate and Copies go into the payload as strings without validation; a null value adds
        /// nothing to the concatenated text.
        /// </summary>
        public string Collate
        {
            get { return _collate; }
            set { _collate = value; }
        }

        public string Copies
        {
            get { return _copies; }
            set { _copies = value; }
        }

        /// <summary>
        /// The prefix of this value selects the payload layout in Print.PrintToMac, and for the
        /// default layout the whole value leads the payload.
        /// </summary>
        public string Printer_Action
        {
            get { return _printer_action; }
            set { _printer_action = value; }
        }

        public string FileNameURL
        {
            get { return _mac_file_name_url; }
            set { _mac_file_name_url = value; }
        }

        public string Resolution
        {
            get { return _resolution; }
            set { _resolution = value; }
        }

        public string Scale
        {
            get { return _scale; }
            set { _scale = value; }
        }

        public string PaperLenght
        {
            get { return _paperLenght; }
            set { _paperLenght = value; }
        }

        public string PaperWidth
        {
            get { return _paperWidth; }
            set { _paperWidth = value; }
        }

        public string PageSize
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }

        public string Orientation
        {
            get { return _orientation; }
            set { _orientation = value; }
        }
    }
}
