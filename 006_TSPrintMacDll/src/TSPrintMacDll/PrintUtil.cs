/*
 * Helpers for Print: one reads a stream fully into a byte array, and two read registry values, one
 * of which flips a stored flag on every call.
 */
using System;
using System.IO;

using Microsoft.Win32;
using DaldeRex;

namespace TSPrintMacDll        
{
    internal class PrintUtil
    {
        /// <summary>
        /// Reads ClipDelay from the machine-wide key. The value is cast to int, so a value of
        /// another type throws, and the catch logs it and returns false.
        /// </summary>
        public static bool CheckRegDelay(ref int delay)
        {
            
            try
            {
                RegistryKey reg = Registry.LocalMachine.OpenSubKey("Software\\QuaroRio\\TSPrint");
                if (reg != null)
                {
                    delay = (int)reg.GetValue("ClipDelay");
                }
                reg.Close();
                return true;
            }
            catch (Exception e)
            {
                TWLog.Instance.Debug("Exception in CheckRegDelay -> " + e.Message + " -> " + e.StackTrace, LogLevel.INFO,true);
            }
            return false;

        }
        /// <summary>
        /// Copies the stream in 4096-byte chunks until Read returns 0; a 10000-byte file reads as
        /// 4096, 4096, 1808 and then 0.
        /// </summary>
        public static byte[] ReadAllBytes(BinaryReader reader)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buffer = new byte[4096];
                int count;
                while ((count = reader.Read(buffer, 0, buffer.Length)) != 0)
                    ms.Write(buffer, 0, count);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Flips the ClipSeparator flag in the current user's key on each call, so the results
        /// alternate. With no key, the first call creates the key and sets 1, returning the single
        /// separator. The second call sees 1, sets 0 and returns the doubled separator. The third
        /// sets 1 again and returns the single one.
        /// </summary>
        public static string GetMACHeaderSeparator()
        {
            string separator = "1!1!1!";
            try
            {
                RegistryKey regKey = Registry.CurrentUser.OpenSubKey("Software\\QuaroRio\\TSPrint", true);
                if (regKey != null)
                {
                    // A non-string value fails the cast and is logged, and the single separator is
                    // returned.
                    if ((string)regKey.GetValue("ClipSeparator") == "1")
                    {
                        separator = "1!1!1!1!1!1!";
                        regKey.SetValue("ClipSeparator", "0");
                    }
                    else
                    {
                        regKey.SetValue("ClipSeparator", "1");
                    }
                }
                else
                {
                    regKey = Registry.CurrentUser.CreateSubKey("Software");
                    regKey = regKey.CreateSubKey("QuaroRio");
                    regKey = regKey.CreateSubKey("TSPrint");
                    regKey.SetValue("ClipSeparator", "1");
                }
                regKey.Close();
            }
            catch (Exception e)
            {
                TWLog.Instance.Debug("Exception in GetMACHeaderSeparator -> " + e.Message + " -> " + e.StackTrace, LogLevel.INFO,true);
            }
            return separator;
        }
    }

}
