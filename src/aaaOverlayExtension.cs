/*
 * Shows the ok.ico overlay on items inside the sync folder whose status from
 * SyncAppServer.getOverlayStatus is "ok". getStatus returns "none" without calling the server when
 * Utility.getSyncFolder gives "" or the path is outside it. The icon path is built from
 * Utility.getCurrentBasePath.
 */
using System;
using System.Runtime.InteropServices;
using LogicNP.EZShellExtensions;
using System.IO;
using System.Windows.Forms;

namespace CloudSyncExtension
{
	[Guid("23BDB33A-FF54-4A5A-BDF1-91DABD642612")]
	[ComVisible(true)]
	[RegistryKeyName("   aaaOverlayExtension")]
	public class aaaOverlayExtension : OverlayIconExtension
	{
		string m_status;

		public aaaOverlayExtension()
		{
			m_status = "none";
		}
        protected override bool OnShouldDisplayOverlayIcon(string targetFile, int targetFileAttributes)
        {
            m_status = getStatus(targetFile);
            if (m_status == "ok")
            {
                return true;
            }
            return false;
        }
        private string getStatus(String path)
        {
            string status = "none";

            string syncfolder = Utility.getSyncFolder();
            // StartsWith here is case-sensitive, so c:\sync\a.txt does not match C:\Sync.
            if (syncfolder != "" && path.StartsWith(syncfolder))
            {
                SyncAppServer server = new SyncAppServer();
                status = server.getOverlayStatus(path);
            }

            return status;
        }
		protected override bool OnGetOverlayIconFileAndIndex(IconFileAndIndexEventArgs e)
		{
			e.IconFile = Utility.getCurrentBasePath() + Path.DirectorySeparatorChar + "ok.ico";
			return true;
		}
	}
}
