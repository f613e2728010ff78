/*
 * Declares named ushort constants in three classes and an exception type with no members of its
 * own; no methods are shown, so nothing here runs on its own.
 */
using System;
using System.Windows.Forms;
using IntelliLock.Licensing;
using System.Security.Cryptography;

namespace lannenor
{
    /// <summary>
    /// ActivityEditor's constants fall into three bands, 1 to 8 plus 15, then 100 to 107, then 200
    /// to 202, and no two share a value; its two instance fields start at 1 for each new object.
    /// </summary>
    class ActivityEditor
    {
        public const ushort activeKeywords = 1;
        public const ushort optionsCache = 2;
        public const ushort previousQuery = 3;
        public const ushort reasonLength = 4;
        public const ushort windowInitialized = 5;
        public const ushort nameMap = 6;
        public const ushort valuesID = 7;
        public const ushort filterSet = 8;
        public const ushort activeLock = 15;
        public const ushort childFont = 100;
        public const ushort optionsInitialized = 101;
        public const ushort nameEnabled = 102;
        public const ushort generatorCollection = 103;
        public const ushort childUserData = 104;
        public const ushort outputMap = 105;
        public const ushort urlCount = 106;
        public const ushort nextVariable = 107;
        public const ushort parentCaption = 200;
        public const ushort propStore = 201;
        public const ushort firstVersion = 202;

        public ushort handlerHandle = 1;
        public ushort currentUserData = 1;

    } // end of ActivityEditor class

    /// <summary>
    /// TemplateStream repeats ActivityEditor's first five names with the same values 1 to 5, so a
    /// comparison against either class's constant gives the same result.
    /// </summary>
    class TemplateStream
    {
        public const ushort activeKeywords = 1;
        public const ushort optionsCache = 2;
        public const ushort previousQuery = 3;
        public const ushort reasonLength = 4;
        public const ushort windowInitialized = 5;
    } // end of TemplateStream class

    /// <summary>
    /// ViewQueue repeats the first four of those names with values 1 to 4.
    /// </summary>
    class ViewQueue
    {
        public const ushort activeKeywords = 1;
        public const ushort optionsCache = 2;
        public const ushort previousQuery = 3;
        public const ushort reasonLength = 4;
    } // end of ViewQueue class

    /// <summary>
    /// Derives from System.Exception and adds no members, so it carries only what the base class
    /// provides but can be caught by its own type.
    /// </summary>
    class MenuItemProvider : System.Exception 
    {
    } // end of class MenuItemProvider

} // end of namespace lannenor
