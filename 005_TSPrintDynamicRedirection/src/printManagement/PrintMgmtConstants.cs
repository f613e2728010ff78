/*
 * Defines ushort codes for messages: command identifiers, EMF print stages, printer-selection
 * kinds and package-position flags. It also declares an empty exception type for client
 * communication failures. All codes are constants except two instance fields in Messages.
 */
using System;

namespace printManagement
{
    class Messages
    {
        //Command
        public const ushort GET_VERSION = 1;
        public const ushort JPEG_COMPRESSION = 2;
	    public const ushort ZIP_COMPRESSION = 3;
	    public const ushort PRINTER_FUNCTION = 4;
        public const ushort GET_PRINTER_LIST = 5;
	    public const ushort GET_PRINTER_LIST_UNICODE = 6;
	    public const ushort GET_CLIENT_FONT_LIST = 8;
        public const ushort GET_PRINTER_CAPABILITIES = 9;
        public const ushort GET_PRINTER_DEFDEVMODE = 10;
        public const ushort GET_PRINTER_DOCPROP = 11;
        public const ushort GET_PRINTER_DEVICEPROP = 12;
        public const ushort GET_PRINTER_PAPER_INFO = 13;
        public const ushort GET_PRINTER_LIST_RDR = 14;
        public const ushort PRINTER_REDIRECTION_ASYNC = 20;
        public const ushort PRINTER_NEXT_ASYNC = 21;
	    //EMF print
	    public const ushort EMF_FIRST = 100;
	    public const ushort EMF_SINGLE = 101;
	    public const ushort EMF_MIDDLE = 102;
	    public const ushort EMF_LAST = 103;
	    public const ushort EMF_DEVMODE = 104;
	    public const ushort EMF_DOC_NAME = 105;
	    public const ushort EMF_FONT = 106;


        /// <summary>
        /// OTHER and REQUEST_RESPONSE are instance fields, not constants, so they are read through
        /// a Messages object.
        /// </summary>
        public ushort OTHER = 0x1;
        public ushort REQUEST_RESPONSE = 0x1;
    }


    class PrinterFunction
    {
        public const ushort DEFAULT = 1; //Default printer
        public const ushort PRINTER_DIALOG = 2;
        public const ushort USER_DEFINED = 3;
        public const ushort NETWORK = 4; //Registry print 
    }

    /// <summary>
    /// Values 1 to 4 give a package's place in a sequence: alone, first, middle or last.
    /// </summary>
    class CitrixPackageFlag {
        public const ushort Only = 1;
        public const ushort First = 2;
        public const ushort Middle = 3;
        public const ushort Last = 4;
    }

    /// <summary>
    /// Declares no members, so it carries only the default Exception message.
    /// </summary>
    class ClientCommunicationException : Exception { }
}
