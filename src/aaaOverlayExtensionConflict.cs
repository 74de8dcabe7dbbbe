/*
 * Shows the conflict.ico overlay on items inside the sync folder whose status from
 * SyncAppServer.getOverlayStatus is "conflict". getStatus skips the server call and returns "none"
 * when Utility.getSyncFolder gives "" or the path lies outside it. The icon file sits in the
 * folder from Utility.getCurrentBasePath.
 */
using System;
using System.Runtime.InteropServices;
using LogicNP.EZShellExtensions;
using System.IO;
using System.Windows.Forms;

namespace CloudSyncExtension
{
	[Guid("68815609-53AF-4E6A-902D-63F57AA693D4")]
	[ComVisible(true)]
	[RegistryKeyName("   aaaOverlayExtensionConflict")]
	public class aaaOverlayExtensionConflict : OverlayIconExtension
	{
		string m_status;

		public aaaOverlayExtensionConflict()
		{
			m_status = "none";
		}
        protected override bool OnShouldDisplayOverlayIcon(string targetFile, int targetFileAttributes)
        {
            m_status = getStatus(targetFile);
            // Only the exact string "conflict" shows this icon; any other status leaves it off.
            if (m_status == "conflict")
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
			e.IconFile = Utility.getCurrentBasePath() + Path.DirectorySeparatorChar + "conflict.ico";
			return true;
		}
	}
}
