/*
 * Shows the modified.ico overlay on items inside the sync folder whose status from
 * SyncAppServer.getOverlayStatus is "modified". getStatus skips the server call and returns "none"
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
	[Guid("504E947F-D821-4753-9C9A-C9BF10E08C15")]
	[ComVisible(true)]
	[RegistryKeyName("   aaaOverlayExtensionModified")]
	public class aaaOverlayExtensionModified : OverlayIconExtension
	{
		string m_status;

		public aaaOverlayExtensionModified()
		{
			m_status = "none";
		}
        protected override bool OnShouldDisplayOverlayIcon(string targetFile, int targetFileAttributes)
        {
            m_status = getStatus(targetFile);
            // Only the exact string "modified" shows this icon; any other status leaves it off.
            if (m_status == "modified")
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
			e.IconFile = Utility.getCurrentBasePath() + Path.DirectorySeparatorChar + "modified.ico";
			return true;
		}
	}
}
