using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace lannenor
{
    /// <summary>
    /// Sends files by e-mail through Simple MAPI, as the PDF screen's server "Send E-mail" calls
    /// it: AddAttachment(path) attaches a file, SendMailPopup(subject, body) opens the mail
    /// program's new message window with the attachments.
    /// </summary>
    internal class BookmarkAttribute
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiMessage
        {
            public int ulReserved;
            public string lpszSubject;
            public string lpszNoteText;
            public string lpszMessageType;
            public string lpszDateReceived;
            public string lpszConversationID;
            public int flFlags;
            public IntPtr lpOriginator;
            public int nRecipCount;
            public IntPtr lpRecips;
            public int nFileCount;
            public IntPtr lpFiles;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiFileDesc
        {
            public int ulReserved;
            public int flFlags;
            public int nPosition = -1;
            public string lpszPathName;
            public string lpszFileName;
            public IntPtr lpFileType;
        }

        private const int MAPI_LOGON_UI = 0x1;
        private const int MAPI_DIALOG = 0x8;

        [DllImport("MAPI32.DLL")]
        private static extern int MAPISendMail(IntPtr session, IntPtr hwnd, MapiMessage message, int flags, int reserved);

        private List<string> attachments = new List<string>();

        public void AddAttachment(string path)
        {
            attachments.Add(path);
        }

        public int SendMailPopup(string subject, string body)
        {
            MapiMessage message = new MapiMessage();
            message.lpszSubject = subject;
            message.lpszNoteText = body;

            int size = Marshal.SizeOf(typeof(MapiFileDesc));
            message.nFileCount = attachments.Count;
            message.lpFiles = Marshal.AllocHGlobal(size * Math.Max(attachments.Count, 1));

            try
            {
                for (int i = 0; i < attachments.Count; i++)
                {
                    MapiFileDesc file = new MapiFileDesc();
                    file.lpszPathName = attachments[i];
                    file.lpszFileName = System.IO.Path.GetFileName(attachments[i]);
                    Marshal.StructureToPtr(file, IntPtr.Add(message.lpFiles, i * size), false);
                }

                return MAPISendMail(IntPtr.Zero, IntPtr.Zero, message, MAPI_LOGON_UI | MAPI_DIALOG, 0);
            }
            finally
            {
                for (int i = 0; i < attachments.Count; i++)
                {
                    Marshal.DestroyStructure(IntPtr.Add(message.lpFiles, i * size), typeof(MapiFileDesc));
                }

                Marshal.FreeHGlobal(message.lpFiles);
            }
        }
    }
}
