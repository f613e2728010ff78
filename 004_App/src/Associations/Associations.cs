using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static LocalizedStrings;

namespace Associations
{
    public class ProgramIcon
    {
        /// <summary>
        /// The path of the icon file for this program.
        /// </summary>
        public readonly string IconPath;

        /// <summary>
        /// Creates an instance of ProgramIcon.
        /// </summary>
        /// <param name="iconPath">The icon path for this program icon.</param>
        public ProgramIcon(string iconPath)
        {
            // Surrounding whitespace is trimmed so that paths taken from lists or command text
            // still resolve.
            this.IconPath = iconPath.Trim();
        }
        /// <summary>
        /// Check this if the file is valid.
        /// </summary>
        public bool IsValid
        {
            get
            {
                var icon = new FileInfo(this.IconPath);
                // The extension comparison is ordinal and case-sensitive, so an icon with the
                // right extension in different letter case is reported as invalid.
                if (icon.Exists && icon.Extension == qUAtulUkV3(734))
                    return true;
                else
                    return false;
            }
        }
    }
    /// <summary>
    /// Holds only file names, because the directory part of each path is dropped.
    /// </summary>
    public class OpenWithList
    {
        /// <summary>
        /// The OpenWith List array. (Displayed as "Open With" on right click menu)
        /// </summary>
        public readonly string[] List;
        /// <summary>
        /// Creates an instance of OpenWithList.
        /// </summary>
        /// <param name="openWithPaths">A list of app paths to be added as "Open with" list.</param>
        public OpenWithList(string[] openWithPaths)
        {
            var list = new List<string>();
            FileInfo fileinfo;
            // Order and duplicates of the input are kept. A null array throws here.
            foreach (var path in openWithPaths)
            {
                fileinfo = new FileInfo(path);
                list.Add(fileinfo.Name);
            }
            List = list.ToArray();
        }
    }

    public class ExecApplication
    {
        /// <summary>
        /// The Path of target application.
        /// </summary>
        public readonly string Path;
        /// <summary>
        /// Creates an instance of ExecApplication.
        /// </summary>
        /// <param name="appPath">The path of target app.</param>
        public ExecApplication(string appPath)
        {
            this.Path = appPath.Trim();
        }
        /// <summary>
        /// Check this if the file is valid.
        /// </summary>
        public bool IsValid
        {
            get
            {
                var file = new FileInfo(this.Path);
                // Only existence is checked. A directory path yields false, because
                // FileInfo.Exists is false for directories.
                if (file.Exists)
                    return true;
                else
                    return false;
            }
        }
    }
}
