/*
 * Reads the extension's configuration from two places. Per-user registry values under one key give
 * the sync folder, UI mode, ports and a my-files switch. An XML options file beside the running
 * assembly gives the product name and feature switches. The registry readers each open the key
 * afresh, catch every exception and fall back to fixed defaults, while getConfigOptions chains
 * getCurrentBasePath and getSettings to locate and parse the options file before mapping it onto
 * ref flags.
 */
using System;
using System.Data;
using System.Collections;
using System.IO;
using System.Xml;
using System.Net.Sockets;
using System.Reflection;

namespace CloudSyncExtension
{
    using Microsoft.Win32;

    /// <summary>
    /// Static helpers with no cached state; each call rereads its source, so registry or file
    /// changes show up on the next call.
    /// </summary>
    public class Utility
    {
        /// <summary>
        /// Constant version string, not read from the assembly.
        /// </summary>
        public static string getVersion()
        {
            return "3.0";
        }

        /// <summary>
        /// CodeBase is a file URI whose path is escaped, so it is unescaped before taking the
        /// directory; otherwise a folder such as Program Files would come back containing %20.
        /// </summary>
        public static string getCurrentBasePath()
        {
            UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            return System.IO.Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
        }
        /// <summary>
        /// Returns the syncfolder registry value, or an empty string when the key or value is
        /// missing or reading throws; a value stored as a non-string type yields null through the
        /// as cast.
        /// </summary>
        public static string getSyncFolder()
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\LordaNix\\FileCloudSync"))
                if (rk != null)
                {
                    Object value = rk.GetValue("syncfolder");

                    if (value != null)
                    {
                        return value as string;
                    }
                }
            }
            catch (Exception)
            {
                return "";
            }
            return "";
        }
        /// <summary>
        /// Returns key/value pairs from add elements inside a top-level Settings element, e.g.
        /// &lt;Settings&gt;&lt;add key="EnableMove" value="0"/&gt;&lt;/Settings&gt; gives
        /// EnableMove mapped to "0". A missing file gives an empty table, while malformed XML, a
        /// missing attribute or a repeated key throws, since nothing here catches.
        /// </summary>
        public static Hashtable getSettings(string path)
        {
            Hashtable hashSettings = new Hashtable();
            if (System.IO.File.Exists(path))
            {
                System.IO.StreamReader fileReader = new System.IO.StreamReader(new System.IO.FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
                XmlDocument xmlDoc = new XmlDocument();
                // A null resolver stops the parser from fetching external DTDs or entities.
                xmlDoc.XmlResolver = null;
                // The file is read whole and the reader closed before parsing, so it is not held
                // open during LoadXml.
                String content = fileReader.ReadToEnd();
                fileReader.Close();
                xmlDoc.LoadXml(content);
                // Only direct children of the document are scanned, so a Settings element nested
                // deeper is ignored.
                foreach (XmlNode node in xmlDoc.ChildNodes)
                {
                    if (node.Name.Equals("Settings"))
                    {
                        foreach (XmlNode childNode in node.ChildNodes)
                        {
                            if (childNode.Name.Equals("add"))
                            {
                                hashSettings.Add(childNode.Attributes["key"].Value, childNode.Attributes["value"].Value);
                            }
                        }
                    }
                }
            }
            return hashSettings;
        }

        /// <summary>
        /// Fills every ref parameter from the options file beside the assembly. Each feature starts
        /// enabled and is turned off only by the exact string "0", so "false", "no" or a missing
        /// file all leave it on. ProductName keeps its built-in default unless the file supplies a
        /// non-empty value.
        /// </summary>
        public static void getConfigOptions(ref string ProductName, ref bool EnableMove, ref bool EnableShare, ref bool EnableView, ref bool EnableLock, ref bool EnableResolveConflict, ref bool EnableDisplayProperties, ref bool EnableDirectLink)
        {
            Hashtable hashSettings = getSettings(getCurrentBasePath() + "\\fcextopt.xml");
            ProductName = "FileCloud";
            if (hashSettings.ContainsKey("ProductName"))
            {
                String tProductName = (string)hashSettings["ProductName"];
                if (tProductName.Length > 0) ProductName = tProductName;
            }
            EnableMove = true;
            if (hashSettings.ContainsKey("EnableMove") && (String)hashSettings["EnableMove"] == "0")
                EnableMove = false;

            EnableShare = true;
            if (hashSettings.ContainsKey("EnableShare") && (String)hashSettings["EnableShare"] == "0")
                EnableShare = false;

            EnableDisplayProperties = true;
            if (hashSettings.ContainsKey("EnableDisplayProperties") && (String)hashSettings["EnableDisplayProperties"] == "0")
                EnableDisplayProperties = false;
            EnableView = true;
            if (hashSettings.ContainsKey("EnableView") && (String)hashSettings["EnableView"] == "0")
                EnableView = false;
            EnableLock = true;
            if (hashSettings.ContainsKey("EnableLock") && (String)hashSettings["EnableLock"] == "0")
                EnableLock = false;
            EnableResolveConflict = true;
            if (hashSettings.ContainsKey("EnableResolveConflict") && (String)hashSettings["EnableResolveConflict"] == "0")
                EnableResolveConflict = false;
            EnableDirectLink = true;
            if (hashSettings.ContainsKey("EnableDirectLink") && (String)hashSettings["EnableDirectLink"] == "0")
                EnableDirectLink = false;


        }
        /// <summary>
        /// Picks the UI port by mode. When uimode is "el", the uiipcport value is returned, which
        /// is null if absent. Otherwise the ipcport value is logged and returned, and a missing key
        /// or value or a read error gives 34320.
        /// </summary>
        public static string getUIPortNum()
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\LordaNix\\FileCloudSync"))
                if (rk != null)
                {
                    Object value = rk.GetValue("uimode");
                    if ((value != null) && (value as string== "el"))
                    {
                        value = rk.GetValue("uiipcport");
                        return value as string;
                    }
                    else
                    {
                        value = rk.GetValue("ipcport");
                        if (value != null)
                        {
                            string retval = value as string;
                            SimpleLogger.LogError("UI port: " + retval);
                            return retval;
                        }
                    }
                }
            }
            catch (Exception )
            {
               // Nothing to do, trap below will return default.

            }
            return "34320";
        }

        /// <summary>
        /// uimode registry value, or "wx" when the key or value is absent or reading throws.
        /// </summary>
        public static string getUImode()
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\LordaNix\\FileCloudSync"))
                if (rk != null)
                {
                    Object value = rk.GetValue("uimode");
                    if (value != null)
                    {
                        return value as string;
                    }
                }
            }
            catch (Exception)
            {
               // Nothing to do, trap below will return default.
             }
            return "wx";

        }

        /// <summary>
        /// ipcport registry value or 34320; getUIPortNum reads the same value outside "el" mode, so
        /// both ports then match.
        /// </summary>
        public static string getServicePortNum()
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\LordaNix\\FileCloudSync"))
                if (rk != null)
                {
                    Object value = rk.GetValue("ipcport");

                    if (value != null)
                    {
                        return value as string;
                    }
                }
            }
            catch (Exception)
            {
                // Nothing to do, trap below will return default.

            }
            return "34320";
        }



        /// <summary>
        /// Returns false only when myfilesdisabled is present and is not the string "1"; the value
        /// "1", a missing key or value, and any read error all return true.
        /// </summary>
        public static bool IsMyFilesDisabled()
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\LordaNix\\FileCloudSync"))
                if (rk != null)
                {
                    Object value = rk.GetValue("myfilesdisabled");

                    if (value != null)
                    {
                        if ((value as string == "1"))
                            return true;
                        else
                            return false;
                    }
                }
            }
            catch (Exception)
            {
                // Nothing to do, trap below will return default.
                return true;

            }
            return true;
        }

    }
}
