/*
 * Shell overlay handler, registered with COM under its own GUID, that marks files whose sync
 * status is "ok". Each query asks a new SyncAppServer for the file's status and accepts only that
 * exact string. When the overlay is shown, the image comes from ok.ico beside the extension's base
 * path.
 */
using System;
using LogicNP.EZShellExtensions;
using System.Security.AccessControl;

namespace CloudSyncExtension
{
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("23BDB33A-FF54-4A5A-BDF1-91DABD642612")]
    public class OverlayExtensionModified : OverlayIconExtension
    {
        string m_status;

        public OverlayExtensionModified()
            : base()
        {
            m_status = "none";
        }

        protected override bool OnShouldDisplayOverlayIcon(string targetFile, int targetFileAttributes)
        {
            // The last status fetched is kept in m_status, but no other code here reads it.
            m_status = getStatus(targetFile);
            if(m_status == "ok")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private string getStatus(string path)
        {
            // Every query creates a new server object, so nothing in this class caches a status
            // between files.
            SyncAppServer s = new SyncAppServer();
            return s.getOverlayStatus(path);
        }

        protected override bool OnGetOverlayIconFileAndIndex(IconFileAndIndexEventArgs e)
        {
            e.IconFile = Utility.getCurrentBasePath() + System.IO.Path.DirectorySeparatorChar + "ok.ico";
            return true;
        }
    }
}
