/*
 * Shows the locked.ico overlay on items inside the sync folder whose status from
 * SyncAppServer.getOverlayStatus is "locked". getStatus returns "none" without a server call when
 * Utility.getSyncFolder gives "" or the path lies outside it. The icon file sits in the folder
 * from Utility.getCurrentBasePath.
 */
using System;
using System.Runtime.InteropServices;
using LogicNP.EZShellExtensions;
using System.IO;
using System.Windows.Forms;

namespace CloudSyncExtension
{
	[Guid("25b3e405-9550-4079-b5e2-e67c7213dc5c")]
	[ComVisible(true)]
	[RegistryKeyName("   aaaOverlayLockExtension")]
	public class aaaOverlayLockExtension : OverlayIconExtension
	{
		string m_status;

		public aaaOverlayLockExtension()
		{
			m_status = "none";
		}
        protected override bool OnShouldDisplayOverlayIcon(string targetFile, int targetFileAttributes)
        {
            m_status = getStatus(targetFile);
            // Only the exact string "locked" shows this icon; any other status leaves it off.
            if (m_status == "locked")
            {
                return true;
            }
            return false;
        }
        private string getStatus(String path)
        {
            string status = "none";

            string syncfolder = Utility.getSyncFolder();
            if (syncfolder != "" && path.StartsWith(syncfolder))
            {
                SyncAppServer server = new SyncAppServer();
                status = server.getOverlayStatus(path);
            }

            return status;
        }
		protected override bool OnGetOverlayIconFileAndIndex(IconFileAndIndexEventArgs e)
		{
			e.IconFile = Utility.getCurrentBasePath() + Path.DirectorySeparatorChar + "locked.ico";
			return true;
		}
	}
}
