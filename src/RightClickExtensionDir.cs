/*
 * Adds sync actions to the Explorer right-click menu for one selected folder. OnInitialize runs
 * first: it declines a multi-selection, asks SyncAppServer for the sync folder path and keeps it
 * in m_syncFolder, then loads the product name and option flags through Utility.getConfigOptions.
 * OnGetMenuItems reads the UI language from the current user's registry and picks localized
 * labels. Inside the sync folder it adds a submenu of share, link, properties, view and lock
 * items; outside it, it may add a single move item. OnExecuteMenuItem matches the chosen item's
 * verb and either calls SyncAppServer or moves the folder by copying it and then deleting the
 * source. Action failures are shown in a message box and return false.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LogicNP.EZShellExtensions;
using System.Reflection;
using System.IO;
using System.Data;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CloudSyncExtension
{
	/// <summary>
	/// The Guid is the COM class id that registration records for this class, and TargetExtension
	/// binds the class to folder items. ComReg registers and unregisters it together with the other
	/// extensions.
	/// </summary>
	[Guid("1E38C430-23BF-48E0-9D9A-71561CE5C2F6")]
	[ComVisible(true)]
	[TargetExtension("Folder", false)]
	public class RightClickExtensionDir : ContextMenuExtension
	{
        /// <summary>
        /// Sync folder path as reported by the server. It is empty until OnInitialize fills it, and
        /// OnInitialize declines while it is still empty. Both the inside-sync-folder test and the
        /// move destination are built from it.
        /// </summary>
        string m_syncFolder;

        /// <summary>
        /// Defaults passed by ref to Utility.getConfigOptions, which can replace them before any
        /// menu is built. PRODUCTNAME appears in labels and help strings, and the Enable flags
        /// decide which items OnGetMenuItems adds.
        /// </summary>
        string PRODUCTNAME = "FileCloud";
        bool EnableMove = true;
        bool EnableShare = true;
        bool EnableView = true;
        bool EnableLock = true;
        bool EnableResolveConflict = true;
        bool EnableDisplayProperties = true;
        bool EnableDirectLink = true;

        public RightClickExtensionDir()
		{
            m_syncFolder = "";
        }

        /// <summary>
        /// Returning false declines the selection. The other methods index TargetFiles[0] and use
        /// m_syncFolder, and these checks are what make both of those valid.
        /// </summary>
        protected override bool OnInitialize()
        {
            // With two or more folders selected no menu is offered, which is why the rest of the
            // class reads only TargetFiles[0].
            if (TargetFiles.Length > 1)
            {
                return false;
            }

            // Queried on each initialization; an empty result means the lookup failed and has
            // already been logged.
            m_syncFolder = getSyncFolder();
            if (m_syncFolder == "")
            {
                return false;
            }

            // Options are read only after both checks above have passed.
            Utility.getConfigOptions( ref PRODUCTNAME, ref EnableMove, ref EnableShare, ref EnableView,
            ref EnableLock, ref EnableResolveConflict, ref EnableDisplayProperties, ref EnableDirectLink);

            return true;
        }

        /// <summary>
        /// Fills a DataSet through SyncAppServer.getServerStatus and returns the syncfolder column
        /// of the first row of the first table. It returns "" when the call reports false or yields
        /// no table or no row. A null database value also ends up as "", since DBNull.ToString
        /// gives an empty string. A missing syncfolder column makes the DataRow indexer throw
        /// instead.
        /// </summary>
        string getSyncFolder()
        {
            SyncAppServer server = new SyncAppServer();
            DataSet ds = new DataSet();
            if (server.getServerStatus(ds) && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                return ds.Tables[0].Rows[0]["syncfolder"].ToString();
            }

            //If we get here, something went wrong.
            SimpleLogger.LogError("Unable to find syncfolder in status for" + TargetFiles[0]);
            return "";
        }

		/// <summary>
		/// Builds the menu for the single selected folder. Labels follow a language name stored in
		/// the current user's registry, and the folder's position relative to m_syncFolder decides
		/// which set of items is added.
		/// </summary>
		protected override void OnGetMenuItems(GetMenuitemsEventArgs e)
		{
            // English is the fallback when the registry key or its value is missing.
            String language = "english";
            // OpenSubKey returns null when the key is absent, and the null check below handles
            // that case.
            RegistryKey regkey = Registry.CurrentUser.OpenSubKey(@"Software\LordaNix\FileCloudSync");

            if (null != regkey)
            {
                object keyValue = regkey.GetValue("language");
                if (null != keyValue)
                {
                    // A value that is not a string, such as a DWORD, becomes null here. A null
                    // switch value matches no case, so the default labels are kept.
                    language = keyValue as string;
                    SimpleLogger.LogDebug("Language: " + language);
                }
                regkey.Close();
            }

            // A case-insensitive prefix test on whole folder names, so only the sync folder and
            // the folders under it count as inside it.
            if ((TargetFiles[0] + Path.DirectorySeparatorChar).StartsWith(m_syncFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))   //On FileCloud Sync Folder
            { 
                // Example: with m_syncFolder C:\Sync\ and target c:\sync\Docs, the test compares
                // c:\sync\Docs\ against C:\Sync\ ignoring case and matches. C:\SyncOld would
                // become C:\SyncOld\ and fail. A separator is added before the product submenu.
                e.Menu.AddItem("").Separator = true;
                // The child items go into smi.SubMenu; the product name was read from the
                // configuration in OnInitialize.
                ShellMenuItem smi = e.Menu.AddItem(PRODUCTNAME + " Sync");
				smi.HasSubMenu = true;

                //Default label strings for Sharing and Syncing
                //menuLabels = [sharelink, displayprops, viewinfc, lockfolder, unlockfolder]
                string menuSharelink = "Share Link";
                // These English literals stay in use when the language matches no case below.
                string menuDirectLink = "Copy Direct Link";
                string menuDisplayProps = "View Properties";
                string menuViewInFC = "View in " + PRODUCTNAME + " Site";
                string menuLockFolder = "Lock Folder";
                string menuUnlockFolder = "Unlock Folder";
                
                //Override menu labels with selected language
                switch (language)
                {
                    case "english":
                        menuSharelink = string.Format(CloudSyncExtension.Translations.Translation.sharelink);
                        menuDirectLink = string.Format(CloudSyncExtension.Translations.Translation.directlink);
                        menuDisplayProps = string.Format(CloudSyncExtension.Translations.Translation.viewprops);
                        menuViewInFC = string.Format(CloudSyncExtension.Translations.Translation.viewinfcsite, PRODUCTNAME);
                        menuLockFolder = string.Format(CloudSyncExtension.Translations.Translation.lockfolder);
                        menuUnlockFolder = string.Format(CloudSyncExtension.Translations.Translation.unlockfolder);
                        break;

                    case "arabic":
                        menuSharelink = string.Format(CloudSyncExtension.Translations.Translation.sharelinkar);
                        menuDirectLink = string.Format(CloudSyncExtension.Translations.Translation.directlinkar);
                        menuDisplayProps = string.Format(CloudSyncExtension.Translations.Translation.viewpropsar);
                        menuViewInFC = string.Format(CloudSyncExtension.Translations.Translation.viewinfcsitear, PRODUCTNAME);
                        menuLockFolder = string.Format(CloudSyncExtension.Translations.Translation.lockfolderar);
                        menuUnlockFolder = string.Format(CloudSyncExtension.Translations.Translation.unlockfolderar);
                        break;

                    case "dutch":
                        menuSharelink = string.Format(CloudSyncExtension.Translations.Translation.sharelinkdu);
                        menuDirectLink = string.Format(CloudSyncExtension.Translations.Translation.directlinkdu);
                        menuDisplayProps = string.Format(CloudSyncExtension.Translations.Translation.viewpropsdu);
                        menuViewInFC = string.Format(CloudSyncExtension.Translations.Translation.viewinfcsitedu, PRODUCTNAME);
                        menuLockFolder = string.Format(CloudSyncExtension.Translations.Translation.lockfolderdu);
                        menuUnlockFolder = string.Format(CloudSyncExtension.Translations.Translation.unlockfolderdu);
                        break;

                    case "french":
                        menuSharelink = string.Format(CloudSyncExtension.Translations.Translation.sharelinkfr);
                        menuDirectLink = string.Format(CloudSyncExtension.Translations.Translation.directlinkfr);
                        menuDisplayProps = string.Format(CloudSyncExtension.Translations.Translation.viewpropsfr);
                        menuViewInFC = string.Format(CloudSyncExtension.Translations.Translation.viewinfcsitefr, PRODUCTNAME);
                        menuLockFolder = string.Format(CloudSyncExtension.Translations.Translation.lockfolderfr);
                        menuUnlockFolder = string.Format(CloudSyncExtension.Translations.Translation.unlockfolderfr);
                        break;

                    case "german":
                        menuSharelink = string.Format(CloudSyncExtension.Translations.Translation.sharelinkge);
                        menuDirectLink = string.Format(CloudSyncExtension.Translations.Translation.directlinkge);
                        menuDisplayProps = string.Format(CloudSyncExtension.Translations.Translation.viewpropsge);
                        menuViewInFC = string.Format(CloudSyncExtension.Translations.Translation.viewinfcsitege, PRODUCTNAME);
                        menuLockFolder = string.Format(CloudSyncExtension.Translations.Translation.lockfolderge);
                        menuUnlockFolder = string.Format(CloudSyncExtension.Translations.Translation.unlockfolderge);
                        break;

                    case "italian":
                        menuSharelink = string.Format(CloudSyncExtension.Translations.Translation.sharelinkit);
                        menuDirectLink = string.Format(CloudSyncExtension.Translations.Translation.directlinkit);
                        menuDisplayProps = string.Format(CloudSyncExtension.Translations.Translation.viewpropsit);
                        menuViewInFC = string.Format(CloudSyncExtension.Translations.Translation.viewinfcsiteit, PRODUCTNAME);
                        menuLockFolder = string.Format(CloudSyncExtension.Translations.Translation.lockfolderit);
                        menuUnlockFolder = string.Format(CloudSyncExtension.Translations.Translation.unlockfolderit);
                        break;

                    case "portuguese":
                        menuSharelink = string.Format(CloudSyncExtension.Translations.Translation.sharelinkpo);
                        menuDirectLink = string.Format(CloudSyncExtension.Translations.Translation.directlinkpo);
                        menuDisplayProps = string.Format(CloudSyncExtension.Translations.Translation.viewpropspo);
                        menuViewInFC = string.Format(CloudSyncExtension.Translations.Translation.viewinfcsitepo, PRODUCTNAME);
                        menuLockFolder = string.Format(CloudSyncExtension.Translations.Translation.lockfolderpo);
                        menuUnlockFolder = string.Format(CloudSyncExtension.Translations.Translation.unlockfolderpo);
                        break;

                    case "spanish":
                        menuSharelink = string.Format(CloudSyncExtension.Translations.Translation.sharelinksp);
                        menuDirectLink = string.Format(CloudSyncExtension.Translations.Translation.directlinksp);
                        menuDisplayProps = string.Format(CloudSyncExtension.Translations.Translation.viewpropssp);
                        menuViewInFC = string.Format(CloudSyncExtension.Translations.Translation.viewinfcsitesp, PRODUCTNAME);
                        menuLockFolder = string.Format(CloudSyncExtension.Translations.Translation.lockfoldersp);
                        menuUnlockFolder = string.Format(CloudSyncExtension.Translations.Translation.unlockfoldersp);
                        break;

                    default:
                        // The fallback keeps the literals above, so the menu still appears with
                        // English labels.
                        SimpleLogger.LogError("Using default menuLabels.");
                        break;
                }
                
                // The second argument of each AddItem is the verb that OnExecuteMenuItem compares
                // against. Renaming a verb means changing it in both places.
                if (EnableShare)
                {
                    smi.SubMenu.AddItem(menuSharelink, "sharefc", "Get a link to the current folder in " + PRODUCTNAME);
                }

                if (EnableDirectLink)
                {
                    // A case-sensitive substring test on the whole path. C:\Sync\My Files\Docs
                    // gets no direct-link item, and neither does any path containing My Files at
                    // any depth.
                    if (!TargetFiles[0].Contains("My Files"))
                    {
                        smi.SubMenu.AddItem(menuDirectLink, "directlinkfc", "Get a direct link to existing shared file in " + PRODUCTNAME);
                    }
                }

                if (EnableDisplayProperties)
                {
                    smi.SubMenu.AddItem(menuDisplayProps, "propertiesfc", "Display " + PRODUCTNAME + "Properties");
                }

                if (EnableView)
                {
                    smi.SubMenu.AddItem(menuViewInFC, "viewfc", "Get a link to the current folder in " + PRODUCTNAME);
                }

                // Lock and unlock are added as a pair; the folder's current lock state isn't
                // consulted here.
                if (EnableLock)
                {
                    smi.SubMenu.AddItem(menuLockFolder, "lockfc", "Lock selected folder");
                    smi.SubMenu.AddItem(menuUnlockFolder, "unlockfc", "Unlock selected folder");
                }

                // Returning here keeps the outside-folder items below from being added as well.
                return;
            }

            //Not in FileCloud Sync folder.
            e.Menu.AddItem("").Separator = true;

            //If EnableMove is false or MyFiles is disabled, don't show the option to move to myfiles.
            if (EnableMove && !Utility.IsMyFilesDisabled())
            {
                // Fallback label for languages that have no case. Every translated variant below
                // is formatted with PRODUCTNAME.
                String menuMoveToFC = "Move to " + PRODUCTNAME;
                switch (language)
                {
                    case "english":
                        menuMoveToFC = string.Format(CloudSyncExtension.Translations.Translation.movetofc, PRODUCTNAME);
                        break;

                    case "arabic":
                        menuMoveToFC = string.Format(CloudSyncExtension.Translations.Translation.movetofcar, PRODUCTNAME);
                        break;

                    case "dutch":
                        menuMoveToFC = string.Format(CloudSyncExtension.Translations.Translation.movetofcdu, PRODUCTNAME);
                        break;

                    case "french":
                        menuMoveToFC = string.Format(CloudSyncExtension.Translations.Translation.movetofcfr, PRODUCTNAME);
                        break;

                    case "german":
                        menuMoveToFC = string.Format(CloudSyncExtension.Translations.Translation.movetofcge, PRODUCTNAME);
                        break;

                    case "italian":
                        menuMoveToFC = string.Format(CloudSyncExtension.Translations.Translation.movetofcit, PRODUCTNAME);
                        break;

                    case "portuguese":
                        menuMoveToFC = string.Format(CloudSyncExtension.Translations.Translation.movetofcpo, PRODUCTNAME);
                        break;

                    case "spanish":
                        menuMoveToFC = string.Format(CloudSyncExtension.Translations.Translation.movetofcsp, PRODUCTNAME);
                        break;

                    default:
                        SimpleLogger.LogError("Using default menuLabels: " + menuMoveToFC);
                        break;
                }
                // The verb movedirtofc is handled by the copy-then-delete branch of
                // OnExecuteMenuItem.
                e.Menu.AddItem(menuMoveToFC, "movedirtofc", "Moves the file or folder to the " + PRODUCTNAME + " Folder");
            }
		}

		/// <summary>
		/// Loads an embedded image by manifest resource name and sets it as the menu item's
		/// picture. Pixels of colour 255,0,255 are made transparent first. A name that matches no
		/// resource yields a null stream, and the Bitmap constructor then throws.
		/// </summary>
		void SetMenuBitmap(ShellMenuItem smi, string filename)
		{
			Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(filename);
			System.Drawing.Bitmap b = new System.Drawing.Bitmap(s);

			b.MakeTransparent(System.Drawing.Color.FromArgb(255, 0, 255));
			smi.SetBitmap(b);

			s.Close();
			b.Dispose();
		}

		/// <summary>
		/// Recursively copies a folder tree. It throws DirectoryNotFoundException when the source
		/// is missing and creates the destination if needed. It copies the files at the current
		/// level, then descends into each subfolder when copySubDirs is true. Example: C:\A holding
		/// x.txt and subfolder B, copied to D:\Z, gives D:\Z\x.txt and then D:\Z\B with B's
		/// contents. Nothing is rolled back on failure.
		/// </summary>
		private void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs) 
		{

            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " 
				    + sourceDirName);
            }

            // Get the subdirectories for the specified directory.
            DirectoryInfo[] dirs = dir.GetDirectories();

            // If the destination directory doesn't exist, create it. 
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                // Overwrite is off, so a file of the same name already at the destination throws
                // IOException. Files copied before it stay where they are.
                file.CopyTo(temppath, false);
            }

            // If copying subdirectories, copy them and their contents to new location. 
            if (copySubDirs)
            {
                // The recursion goes one level deeper for each nested folder. dirs was listed
                // before the files were copied.
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }

		/// <summary>
		/// Picks the action by the verb of the chosen item and returns true when it finishes
		/// without an exception. Each action creates its own SyncAppServer, and each catch shows
		/// the exception text and returns false.
		/// </summary>
		protected override bool OnExecuteMenuItem(ExecuteItemEventArgs e)
		{
			if (e.MenuItem.Verb == "movedirtofc")
			{
                try
                {
                    string sourceFile = TargetFiles[0];
                    // Example: with m_syncFolder C:\Sync and target D:\Work\Reports, the
                    // destination is C:\Sync\My Files\Reports.
                    string destinationFile = m_syncFolder + Path.DirectorySeparatorChar + "My Files" + Path.DirectorySeparatorChar + Path.GetFileName(TargetFiles[0]);
                    // A folder that holds the sync folder would be copied into itself without end.
                    if (destinationFile.StartsWith(sourceFile.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: moving C:\Users\me while the destination is C:\Users\me\Sync\My
                        // Files\me matches the C:\Users\me\ prefix and ends up here.
                        throw new IOException("Cannot move a folder into itself: " + sourceFile);
                    }
                    // The copy runs first and the delete only after it finishes. Any exception in
                    // the copy skips the delete, so the original folder stays.
                    DirectoryCopy(sourceFile, destinationFile, true);
                    // Deletes the source recursively. If it fails partway, the full copy remains
                    // under My Files while part of the source is already gone.
                    Directory.Delete(TargetFiles[0], true);
                    SimpleLogger.LogDebug("Moved folder " + TargetFiles[0] + " OK base path:  " + Utility.getCurrentBasePath());
                    return true;
                }
                catch (Exception x)
                {
					// Errors from the self-move check, the copy or the delete all end here.
					MessageBox.Show("Failed to move item " + x.Message);
                    return false;
                }
			}
            else if (e.MenuItem.Verb == "sharefc")
			{
				try
				{
                    SyncAppServer server = new SyncAppServer();
                    // This method writes the returned link to the debug log.
                    String link = server.getShareLink(TargetFiles[0]);
                    SimpleLogger.LogDebug("Shared file url " + link);
					return true;
				}
				catch (Exception x)
				{
					MessageBox.Show("Failed to create share " + x.Message);
					return false;
				}
			}
            else if (e.MenuItem.Verb == "directlinkfc")
            {
                try
                {
                    SyncAppServer server = new SyncAppServer();
                    String link = server.getDirectLink(TargetFiles[0]);
                    SimpleLogger.LogDebug("Direct Link file url " + link);
                    return true;
                }
                catch (Exception x)
                {
                    MessageBox.Show("Failed to create direct link " + x.Message);
                    return false;
                }
            }
            else if (e.MenuItem.Verb == "viewfc")
			{
				try
				{
                    SyncAppServer server = new SyncAppServer();
                    server.viewFileInWeb(TargetFiles[0]);
                    SimpleLogger.LogDebug("Viewed file: " + TargetFiles[0]);
                    return true;
				}
				catch(Exception x)
				{
					MessageBox.Show("Failed to open file in web site " + x.Message);
					return false;
				}
			}
            else if (e.MenuItem.Verb == "lockfc")
            {
                try
                {
                    SyncAppServer server = new SyncAppServer();
                    // true requests a lock; the unlock branch passes false to the same call.
                    server.lockUnlockFile(TargetFiles[0], true);
                    SimpleLogger.LogDebug("Lock file: " + TargetFiles[0]);
                    return true;
                }
                catch (Exception x)
                {
                    MessageBox.Show("Failed to lock file " + x.Message);
                    return false;
                }
            }
            else if (e.MenuItem.Verb == "unlockfc")
            {
                try
                {
                    SyncAppServer server = new SyncAppServer();
                    server.lockUnlockFile(TargetFiles[0], false);
                    SimpleLogger.LogDebug("UnLock file: " + TargetFiles[0]);
                    return true;
                }
                catch (Exception x)
                {
                    MessageBox.Show("Failed to unlock file " + x.Message);
                    return false;
                }
            }
            else if (e.MenuItem.Verb == "propertiesfc")
            {
                try
                {
                    SyncAppServer server = new SyncAppServer();
                    server.displayFileProperties(TargetFiles[0]);
                    SimpleLogger.LogDebug("Display properties for folder: " + TargetFiles[0]);
                    return true;
                }
                catch (Exception x)
                {
                    MessageBox.Show("Failed to Display Properties for folder " + x.Message);
                    return false;
                }

            }

			// A verb that matches no branch falls through here and reports failure.
			return false;
		}
	}
}
