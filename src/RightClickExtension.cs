/*
 * Adds a sync submenu to the Explorer context menu for a single selected item and runs the chosen
 * action through SyncAppServer. OnInitialize runs first: it turns down multi-selections, asks the
 * sync app for the sync folder and loads the product name and the per-action switches into fields.
 * OnGetMenuItems then reads the UI language from the current user's registry. For items inside the
 * sync folder it builds a localized submenu, and for items outside it a single move item.
 * OnExecuteMenuItem matches the clicked item's verb against the same verb strings and passes the
 * target path to the sync app, showing a message box on any exception.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Data;
using System.Drawing;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using LogicNP.EZShellExtensions;
using System.Net.Security;

namespace CloudSyncExtension
{
    /// <summary>
    /// Registered under a fixed COM GUID for the "*" extension pattern, so the extension is not
    /// limited by file type; the menu code itself decides whether an item counts as synced.
    /// </summary>
    [Guid("6DFDA274-5F93-4434-91FD-4A2D1355BB0F")]
    [ComVisible(true)]
    [TargetExtension("*", false)]
    public class RightClickExtension : ContextMenuExtension
    {
        /// <summary>
        /// Root of the synced tree as reported by the sync app. It stays empty until OnInitialize
        /// succeeds, and both the menu test and the move target are built from it.
        /// </summary>
        string m_syncFolder;
        /// <summary>
        /// Default product name used in labels and help strings; Utility.getConfigOptions receives
        /// it by ref together with every switch below.
        /// </summary>
        String PRODUCTNAME = "FileCloud";
        /// <summary>
        /// Each Enable switch starts as true and gates one group of menu items; EnableLock covers
        /// both lock and unlock.
        /// </summary>
        bool EnableMove = true;
        bool EnableShare = true;
        bool EnableView = true;
        bool EnableLock = true;
        bool EnableResolveConflict = true;
        bool EnableDisplayProperties = true;
        bool EnableDirectLink = true;

        public RightClickExtension()
        {
            m_syncFolder = "";
        }

        /// <summary>
        /// Returning false leaves the menu untouched for this click. That happens when more than
        /// one item is selected or when no sync folder is known, so the later handlers index
        /// TargetFiles[0] and build on a non-empty m_syncFolder.
        /// </summary>
        protected override bool OnInitialize()
        {
            if (TargetFiles.Length > 1)
            {
                return false;
            }

            m_syncFolder = getSyncFolder();
            if(m_syncFolder == "")
            {
                return false;
            }

            // All arguments are passed by ref, so the fields keep whatever values this call leaves
            // in them; the declared defaults survive only where it assigns nothing.
            Utility.getConfigOptions(ref PRODUCTNAME,
                                        ref EnableMove,
                                        ref EnableShare,
                                        ref EnableView,
                                        ref EnableLock,
                                        ref EnableResolveConflict,
                                        ref EnableDisplayProperties,                                        
                                        ref EnableDirectLink);            

            return true;
        }

        /// <summary>
        /// Takes the "syncfolder" column from the first row of the first table in the status
        /// DataSet from a new SyncAppServer. A failed call, no tables or no rows all log an error
        /// and return "", which OnInitialize treats as no sync folder.
        /// </summary>
        private string getSyncFolder()
        {
            SyncAppServer syncAppServer = new SyncAppServer();
            DataSet statusDs = new DataSet();
            bool bRetVal = syncAppServer.getServerStatus(statusDs);
            if (bRetVal == true)
            {
                if( (statusDs.Tables.Count > 0 ) && ( statusDs.Tables[0].Rows.Count > 0 )  )
                {

                    return statusDs.Tables[0].Rows[0]["syncfolder"].ToString();
                }
            }

            SimpleLogger.LogError("Unable to find syncfolder in status for " + TargetFiles[0]);
            return "";
        }


        protected override void OnGetMenuItems(GetMenuitemsEventArgs e)
        {            
            // The language falls back to "english" when the key or value is missing. A value that
            // is not a string makes `as` give null, and a switch on null goes to its default case.
            string language = "english";
            // OpenSubKey with a single argument opens the key read-only, and the key is closed
            // once the value has been read.
            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\LordaNix\FileCloudSync");
            if (key != null)
            {
                Object o = key.GetValue("language");
                if (o != null)
                {
                    language = o as String;
                    SimpleLogger.LogDebug("Language: " + language);
                }                
                key.Close();
            }

            // A case-insensitive prefix test on whole folder names, so only the sync folder and
            // the items under it count as synced.
            if ((TargetFiles[0] + Path.DirectorySeparatorChar).StartsWith(m_syncFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                // A separator comes first, then one parent item that carries the submenu. With
                // sync folder C:\Sync, the prefix test above accepts C:\Sync\a.txt, because
                // "C:\Sync\a.txt\" starts with "C:\Sync\". It rejects C:\SyncOld\a.txt.
                e.Menu.AddItem("").Separator = true;
                ShellMenuItem smifc = e.Menu.AddItem(PRODUCTNAME + " Sync");
                smifc.HasSubMenu = true;

                // Built-in English labels; every matched language case replaces all seven, so
                // these show only for an unmatched language.
                string shareLabel = "Share Link";
                string directLinkLabel = "Copy Direct Link";
                string viewPropertiesLabel = "View Properties";
                string viewInSiteLabel = "View in " + PRODUCTNAME + " Site";
                string lockLabel = "Lock File";
                string unlockLabel = "Unlock File";
                string resolveConflictLabel = "Resolve Conflict";

                // Each case picks one language's resource strings. Only the site label receives
                // the product name as a format argument; the other calls pass the resource text as
                // the format with no arguments.
                switch (language)
                {
                    case "english":
                        shareLabel = String.Format(Translations.Translation.sharelink);
                        directLinkLabel = String.Format(Translations.Translation.directlink);
                        viewPropertiesLabel = String.Format(Translations.Translation.viewprops);
                        viewInSiteLabel = String.Format(Translations.Translation.viewinfcsite, PRODUCTNAME);
                        lockLabel = String.Format(Translations.Translation.lockfile);
                        unlockLabel = String.Format(Translations.Translation.unlockfile);
                        resolveConflictLabel = Translations.Translation.resolveconflict;
                        break;

                    case "arabic":
                        shareLabel = String.Format(Translations.Translation.sharelinkar);
                        directLinkLabel = String.Format(Translations.Translation.directlinkar);
                        viewPropertiesLabel = String.Format(Translations.Translation.viewpropsar);
                        viewInSiteLabel = String.Format(Translations.Translation.viewinfcsitear, PRODUCTNAME);
                        lockLabel = String.Format(Translations.Translation.lockfilear);
                        unlockLabel = String.Format(Translations.Translation.unlockfilear);
                        resolveConflictLabel = Translations.Translation.resolveconflictar;
                        break;

                    case "dutch":
                        shareLabel = String.Format(Translations.Translation.sharelinkdu);
                        directLinkLabel = String.Format(Translations.Translation.directlinkdu);
                        viewPropertiesLabel = String.Format(Translations.Translation.viewpropsdu);
                        viewInSiteLabel = String.Format(Translations.Translation.viewinfcsitedu, PRODUCTNAME);
                        lockLabel = String.Format(Translations.Translation.lockfiledu);
                        unlockLabel = String.Format(Translations.Translation.unlockfiledu);
                        resolveConflictLabel = Translations.Translation.resolveconflictdu;
                        break;

                    case "french":
                        shareLabel = String.Format(Translations.Translation.sharelinkfr);
                        directLinkLabel = String.Format(Translations.Translation.directlinkfr);
                        viewPropertiesLabel = String.Format(Translations.Translation.viewpropsfr);
                        viewInSiteLabel = String.Format(Translations.Translation.viewinfcsitefr, PRODUCTNAME);
                        lockLabel = String.Format(Translations.Translation.lockfilefr);
                        unlockLabel = String.Format(Translations.Translation.unlockfilefr);
                        resolveConflictLabel = Translations.Translation.resolveconflictfr;
                        break;

                    case "german":
                        shareLabel = String.Format(Translations.Translation.sharelinkge);
                        directLinkLabel = String.Format(Translations.Translation.directlinkge);
                        viewPropertiesLabel = String.Format(Translations.Translation.viewpropsge);
                        viewInSiteLabel = String.Format(Translations.Translation.viewinfcsitege, PRODUCTNAME);
                        lockLabel = String.Format(Translations.Translation.lockfilege);
                        unlockLabel = String.Format(Translations.Translation.unlockfilege);
                        resolveConflictLabel = Translations.Translation.resolveconflictge;
                        break;

                    case "italian":
                        shareLabel = String.Format(Translations.Translation.sharelinkit);
                        directLinkLabel = String.Format(Translations.Translation.directlinkit);
                        viewPropertiesLabel = String.Format(Translations.Translation.viewpropsit);
                        viewInSiteLabel = String.Format(Translations.Translation.viewinfcsiteit, PRODUCTNAME);
                        lockLabel = String.Format(Translations.Translation.lockfileit);
                        unlockLabel = String.Format(Translations.Translation.unlockfileit);
                        resolveConflictLabel = Translations.Translation.resolveconflictit;
                        break;

                    case "portuguese":
                        shareLabel = String.Format(Translations.Translation.sharelinkpo);
                        directLinkLabel = String.Format(Translations.Translation.directlinkpo);
                        viewPropertiesLabel = String.Format(Translations.Translation.viewpropspo);
                        viewInSiteLabel = String.Format(Translations.Translation.viewinfcsitepo, PRODUCTNAME);
                        lockLabel = String.Format(Translations.Translation.lockfilepo);
                        unlockLabel = String.Format(Translations.Translation.unlockfilepo);
                        resolveConflictLabel = Translations.Translation.resolveconflictpo;
                        break;

                    case "spanish":
                        shareLabel = String.Format(Translations.Translation.sharelinksp);
                        directLinkLabel = String.Format(Translations.Translation.directlinksp);
                        viewPropertiesLabel = String.Format(Translations.Translation.viewpropssp);
                        viewInSiteLabel = String.Format(Translations.Translation.viewinfcsitesp, PRODUCTNAME);
                        lockLabel = String.Format(Translations.Translation.lockfilesp);
                        unlockLabel = String.Format(Translations.Translation.unlockfilesp);
                        resolveConflictLabel = Translations.Translation.resolveconflictsp;
                        break;

                    // Any other value, including null, keeps the literal labels and logs an error
                    // each time the menu is built.
                    default:
                        SimpleLogger.LogError("Using default menuLabels.");
                        break;
                }

                // Each verb string given to AddItem here must equal a branch test in
                // OnExecuteMenuItem, or clicking that item returns false.
                if (EnableShare)
                {
                    smifc.SubMenu.AddItem(shareLabel, "sharefc", "Get a link to the current file in " + PRODUCTNAME);
                }

                // Direct links are left out for any path containing "My Files". The test is a
                // case-sensitive substring match anywhere in the full path.
                if ( (EnableDirectLink) && (!TargetFiles[0].Contains("My Files")))
                {
                    smifc.SubMenu.AddItem(directLinkLabel, "directlinkfc", "Get a direct link to existing shared file in " + PRODUCTNAME);
                }

                if (EnableDisplayProperties)
                {
                    smifc.SubMenu.AddItem(viewPropertiesLabel, "propertiesfc", "Display " + PRODUCTNAME + "Properties");
                }

                if (EnableView)
                {
                    smifc.SubMenu.AddItem(viewInSiteLabel, "viewfc", "Get a link to the current file in " + PRODUCTNAME);
                }

                if (EnableLock)
                {
                    smifc.SubMenu.AddItem(lockLabel, "lockfc", "Lock selected file");
                    smifc.SubMenu.AddItem(unlockLabel, "unlockfc", "Unlock selected file");
                }
                
                // Resolve Conflict is offered when the item's own name contains "Conflict_" or
                // when a sibling in the same folder looks like a conflict copy of it. Later checks
                // run only while no match has been found.
                if (EnableResolveConflict)
                {
                    string filename = Path.GetFileName(TargetFiles[0]);
                    string originalname = Path.GetFileNameWithoutExtension(TargetFiles[0]);
                    string directory = Path.GetDirectoryName(TargetFiles[0]);
                    bool bFileIsConflict = false;

                    if (filename.Contains("Conflict_"))
                    {
                        bFileIsConflict = true;
                    }
                    else
                    { 
                        // For C:\Sync\a.txt the pattern is "a(Conflict_*", the name without its
                        // extension followed by a wildcard, so it matches a sibling such as
                        // "a(Conflict_1).txt".
                        string [] fullname_conflicts = Directory.GetFiles(directory, originalname + "(Conflict_*");
                        if(fullname_conflicts.Length > 0)
                        {
                            bFileIsConflict = true;  
                        }

                        if(!bFileIsConflict)
                        {
                            // The prefixed form: for a.txt this looks for a sibling named exactly
                            // "Conflict_a.txt".
                            string [] othercloud_conflicts = Directory.GetFiles(directory, "Conflict_" + filename);
                            if (othercloud_conflicts.Length > 0)
                            {
                                bFileIsConflict = true;
                            }
                        }
                    }

                    if (bFileIsConflict)
                    {
                        smifc.SubMenu.AddItem(resolveConflictLabel, "resolvefc", "Resolve file conflict in " + PRODUCTNAME);
                    }
                }
            }
            else
            {
                //Right click for items that are not in Sync folder
                e.Menu.AddItem("").Separator = true;

                // Outside the sync folder the only item is Move, and it needs the switch on and My
                // Files not disabled; the move destination is the My Files folder under the sync
                // folder.
                if (EnableMove && !Utility.IsMyFilesDisabled())
                {
                    string moveLabel = "Move to " + PRODUCTNAME;
                    // Same language selection as the submenu labels, with the product name passed
                    // as the format argument.
                    switch (language)
                    {
                        case "english":
                            moveLabel = String.Format(Translations.Translation.movetofc, PRODUCTNAME);
                            break;

                        case "arabic":
                            moveLabel = String.Format(Translations.Translation.movetofcar, PRODUCTNAME);
                            break;

                        case "dutch":
                            moveLabel = String.Format(Translations.Translation.movetofcdu, PRODUCTNAME);
                            break;

                        case "french":
                            moveLabel = String.Format(Translations.Translation.movetofcfr, PRODUCTNAME);
                            break;

                        case "german":
                            moveLabel = String.Format(Translations.Translation.movetofcge, PRODUCTNAME);
                            break;

                        case "italian":
                            moveLabel = String.Format(Translations.Translation.movetofcit, PRODUCTNAME);
                            break;

                        case "portuguese":
                            moveLabel = String.Format(Translations.Translation.movetofcpo, PRODUCTNAME);
                            break;

                        case "spanish":
                            moveLabel = String.Format(Translations.Translation.movetofcsp, PRODUCTNAME);
                            break;

                        default:
                            SimpleLogger.LogError("Using default menuLabels: " + moveLabel);
                            break;
                    }

                    // Added to the top-level menu, not to a submenu.
                    e.Menu.AddItem(moveLabel, "movetofc", "Moves the file or folder to the " + PRODUCTNAME + " Folder");
                }
            }
        }

        /// <summary>
        /// Loads a bitmap from a manifest resource by name and makes pure magenta (255, 0, 255)
        /// transparent. It hands the bitmap to the menu item, then closes the stream and disposes
        /// the bitmap.
        /// </summary>
        private void SetMenuBitmap(ShellMenuItem smi, string filename)        
        {
            System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(filename);
            Bitmap bitmap1 = new Bitmap(stream);
            bitmap1.MakeTransparent(Color.FromArgb(255, 0, 255));
            smi.SetBitmap(bitmap1);
            stream.Close();
            bitmap1.Dispose();
        }

        /// <summary>
        /// Maps a conflict copy back to the path of the file it conflicts with. Names that hold no
        /// "Conflict_" are returned unchanged.
        /// </summary>
        private string extractNameFromConflict(string fullname)
        {
            string filename = Path.GetFileName(fullname);
            string nameonly = Path.GetFileNameWithoutExtension(fullname);
            string directory = Path.GetDirectoryName(fullname);
            string extension = Path.GetExtension(fullname);
            string confTag = "Conflict_";
            string confWithBaseTag = "(Conflict_";

            if (!filename.Contains(confTag))
            {
                return fullname;
            }
            
            // A name that is exactly "Conflict_" leaves nothing to strip.
            if (filename.Length == confTag.Length)
            {
                return fullname;
            }

            int index = filename.IndexOf(confTag);
            if (index == -1)
            {
                return fullname;
            }

            // Prefix form: "C:\Sync\Conflict_a.txt" becomes "C:\Sync\a.txt".
            if(index == 0)
            {
                string cleanname = filename.Substring(confTag.Length);
                cleanname = Path.Combine(directory, cleanname);
                return cleanname;
            }

            //This file has a (Conflict_ Add.
            //View the file name only.  
            index = nameonly.IndexOf(confWithBaseTag);
            // A name with "Conflict_" neither at the start nor after "(", such as
            // "myConflict_a.txt", comes back unchanged.
            if (index == -1)
            {
                return fullname;
            }

            // A name that is exactly "(Conflict_" would leave an empty base name, so it is
            // returned as given.
            if(nameonly.Length == confWithBaseTag.Length)
            {
                return fullname;
            }
            //nameonly = "abcdef(Conflict_2021-04-14_16-16-07"
            //confWithbase = "(Conflict_"
            string cleanname2 = filename.Substring(0, index);
            // Suffix form traced: "C:\Sync\a(Conflict_1).txt" gives nameonly "a(Conflict_1)" and
            // index 1. filename.Substring(0, 1) is "a", and the result is "C:\Sync\a" + ".txt".
            // The index is found in nameonly but applied to filename, which begins with the same
            // characters.
            cleanname2 = Path.Combine(directory, cleanname2) + extension;
            return cleanname2;
        }

        /// <summary>
        /// Each branch creates its own SyncAppServer, passes TargetFiles[0] and returns true once
        /// the call returns. Any exception shows a message box and returns false, and so does an
        /// unknown verb.
        /// </summary>
        protected override bool OnExecuteMenuItem(ExecuteItemEventArgs e)
        {
            if (e.MenuItem.Verb == "movetofc")
            {
                try
                {                    
                    string oldFile = TargetFiles[0];
                    // For report.docx this gives C:\Sync\My Files\report.docx when the sync folder
                    // is C:\Sync.
                    string newFile = m_syncFolder + System.IO.Path.DirectorySeparatorChar + "My Files" + System.IO.Path.DirectorySeparatorChar + System.IO.Path.GetFileName(TargetFiles[0]);                    
                    // File.Copy without overwrite throws if the name already exists in My Files,
                    // so Delete never runs and the source stays in place. If Delete throws after a
                    // successful copy, both copies remain and failure is shown.
                    System.IO.File.Copy(oldFile, newFile);
                    System.IO.File.Delete(TargetFiles[0]);
                    SimpleLogger.LogDebug("Moved file " + TargetFiles[0] + " OK base path:  " + Utility.getCurrentBasePath() );

                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to move item " + ex.Message);
                    return false;
                }
            }
            else if (e.MenuItem.Verb == "sharefc")
            {
                try
                {
                    SyncAppServer syncAppServer = new SyncAppServer();
                    // The returned link is only written to the debug log in this method.
                    string shareurl = syncAppServer.getShareLink(TargetFiles[0]);
                    SimpleLogger.LogDebug("Shared file url " + shareurl);

                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to create share " + ex.Message);
                    return false;
                }                                
            }
            else if ( e.MenuItem.Verb == "directlinkfc")
            {
                try
                {
                    SyncAppServer syncAppServer = new SyncAppServer();
                    // As with the share link, the returned URL is only logged here.
                    string directLinkUrl = syncAppServer.getDirectLink(TargetFiles[0]);
                    SimpleLogger.LogDebug("Direct Link file url " + directLinkUrl);

                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to create direct link " + ex.Message);
                    return false;
                }
            }
            else if (e.MenuItem.Verb == "viewfc")
            {
                try
                {
                    SyncAppServer syncAppServer = new SyncAppServer();
                    syncAppServer.viewFileInWeb(TargetFiles[0]);
                    SimpleLogger.LogDebug("Viewed file: " + TargetFiles[0]);
                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to open file in web site " + ex.Message);
                    return false;
                }
            }
            else if (e.MenuItem.Verb == "lockfc")
            {
                try
                {                    
                    SyncAppServer syncAppServer = new SyncAppServer();                    
                    // The second argument picks the operation: true locks and the unlock branch
                    // below passes false.
                    syncAppServer.lockUnlockFile(TargetFiles[0], true);
                    SimpleLogger.LogDebug("Lock file: " + TargetFiles[0]);
                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to lock file " + ex.Message);
                    return false;
                }
            }
            else if (e.MenuItem.Verb == "unlockfc")
            {
                try
                {                    
                    SyncAppServer syncAppServer = new SyncAppServer();
                    syncAppServer.lockUnlockFile(TargetFiles[0], false);
                    SimpleLogger.LogDebug("UnLock file: " + TargetFiles[0]);
                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to unlock file " + ex.Message);
                    return false;
                }
            }
            else if (e.MenuItem.Verb == "resolvefc")
            {
                try
                {
                    SyncAppServer syncAppServer = new SyncAppServer();
                    
                    // The sync app receives the base file's path, not the conflict copy's. A
                    // target without "Conflict_" in its name passes through unchanged.
                    string cleanname = extractNameFromConflict(TargetFiles[0]);

                    SimpleLogger.LogDebug("Resolve Conflict for file: " + cleanname + " from " + TargetFiles[0]);
                    syncAppServer.resolveConflict(cleanname);
                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to Resolve Conflict for file " + ex.Message);
                    return false;
                }
            }
            else if (e.MenuItem.Verb == "propertiesfc")
            {
                try
                {
                    SyncAppServer syncAppServer = new SyncAppServer();
                    // Unlike the other actions, this one is offered whatever conflict or lock
                    // state the file is in, gated only by EnableDisplayProperties.
                    syncAppServer.displayFileProperties(TargetFiles[0]);
                    SimpleLogger.LogDebug("Display properties for file: " + TargetFiles[0]);
                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to Display Properties for file " + ex.Message);
                    return false;
                }
            }
            else 
            {
                // Verbs this class did not add end here and report the item as not handled.
                return false;
            }
            
        }        
    }
}
